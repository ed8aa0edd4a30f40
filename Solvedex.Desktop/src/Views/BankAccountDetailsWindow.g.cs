#pragma warning disable CS1591

namespace Solvedex.Desktop.Views {
    
    
    /// <summary>
    /// BankAccountDetailsWindow
    /// </summary>
    public partial class BankAccountDetailsWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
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
            System.Uri resourceLocater = new System.Uri("/Solvedex.Desktop;component/views/bankaccountdetailswindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\BankAccountDetailsWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "11.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            
            #line 604 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\BankAccountDetailsWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.CloseButton_Click);
            
            #line default
            #line hidden
            return;
            case 2:
            
            #line 606 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\BankAccountDetailsWindow.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveButton_Click);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore CS1591
