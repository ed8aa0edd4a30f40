#pragma warning disable CS1591

namespace Solvedex.Desktop.Views {
    
    
    /// <summary>
    /// BackupsView
    /// </summary>
    public partial class BackupsView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        
        #line 8 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\BackupsView.xaml"
        internal Solvedex.Desktop.Views.BackupsView Root;
        
        #line default
        #line hidden
        
        
        #line 418 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\BackupsView.xaml"
        internal System.Windows.Controls.DataGrid HistoryGrid;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "11.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/Solvedex.Desktop;component/views/backupsview.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\BackupsView.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "11.0.0.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "11.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.Root = ((Solvedex.Desktop.Views.BackupsView)(target));
            
            #line 9 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\BackupsView.xaml"
            this.Root.Loaded += new System.Windows.RoutedEventHandler(this.BackupsView_Loaded);
            
            #line default
            #line hidden
            return;
            case 2:
            
            #line 274 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\BackupsView.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.DestFolder_Click);
            
            #line default
            #line hidden
            return;
            case 3:
            
            #line 353 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\BackupsView.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.Browse_Click);
            
            #line default
            #line hidden
            return;
            case 4:
            
            #line 379 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\BackupsView.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.DriveBrowse_Click);
            
            #line default
            #line hidden
            return;
            case 5:
            
            #line 407 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\BackupsView.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.RunNow_Click);
            
            #line default
            #line hidden
            return;
            case 6:
            this.HistoryGrid = ((System.Windows.Controls.DataGrid)(target));
            
            #line 420 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\BackupsView.xaml"
            this.HistoryGrid.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.HistoryGrid_MouseDoubleClick);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore CS1591
