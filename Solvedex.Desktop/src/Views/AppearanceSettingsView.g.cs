#pragma warning disable CS1591

namespace Solvedex.Desktop.Views {
    
    
    /// <summary>
    /// AppearanceSettingsView
    /// </summary>
    public partial class AppearanceSettingsView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        
        #line 88 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
        internal System.Windows.Controls.Primitives.ToggleButton ToggleTipoCambio;
        
        #line default
        #line hidden
        
        
        #line 205 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
        internal System.Windows.Controls.Primitives.ToggleButton ToggleValoresPredeterminados;
        
        #line default
        #line hidden
        
        
        #line 220 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
        internal System.Windows.Controls.ComboBox GeneralPurchaseAccountCombo;
        
        #line default
        #line hidden
        
        
        #line 244 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
        internal System.Windows.Controls.ComboBox GeneralSalesAccountCombo;
        
        #line default
        #line hidden
        
        
        #line 269 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
        internal System.Windows.Controls.ComboBox IcbperAccountCombo;
        
        #line default
        #line hidden
        
        
        #line 293 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
        internal System.Windows.Controls.ComboBox OtrosTributosAccountCombo;
        
        #line default
        #line hidden
        
        
        #line 318 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
        internal System.Windows.Controls.ComboBox IcbperVentaAccountCombo;
        
        #line default
        #line hidden
        
        
        #line 342 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
        internal System.Windows.Controls.ComboBox OtrosTributosVentaAccountCombo;
        
        #line default
        #line hidden
        
        
        #line 382 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
        internal System.Windows.Controls.Primitives.ToggleButton ToggleDetracciones;
        
        #line default
        #line hidden
        
        
        #line 397 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
        internal System.Windows.Controls.ComboBox DetraccionAccountCombo;
        
        #line default
        #line hidden
        
        
        #line 421 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
        internal System.Windows.Controls.ComboBox RetencionAccountCombo;
        
        #line default
        #line hidden
        
        
        #line 445 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
        internal System.Windows.Controls.ComboBox ComisionAccountCombo;
        
        #line default
        #line hidden
        
        
        #line 473 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
        internal System.Windows.Controls.Primitives.ToggleButton ToggleNoIdentificados;
        
        #line default
        #line hidden
        
        
        #line 488 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
        internal System.Windows.Controls.ComboBox UnidentifiedIncomeAccountCombo;
        
        #line default
        #line hidden
        
        
        #line 512 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
        internal System.Windows.Controls.ComboBox UnidentifiedExpenseAccountCombo;
        
        #line default
        #line hidden
        
        
        #line 535 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
        internal System.Windows.Controls.Primitives.ToggleButton ToggleGlosa;
        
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
            System.Uri resourceLocater = new System.Uri("/Solvedex.Desktop;component/views/appearancesettingsview.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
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
            this.ToggleTipoCambio = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 2:
            this.ToggleValoresPredeterminados = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 3:
            this.GeneralPurchaseAccountCombo = ((System.Windows.Controls.ComboBox)(target));
            
            #line 224 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.GeneralPurchaseAccountCombo.KeyUp += new System.Windows.Input.KeyEventHandler(this.AccountComboBox_KeyUp);
            
            #line default
            #line hidden
            
            #line 225 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.GeneralPurchaseAccountCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AccountComboBox_SelectionChanged);
            
            #line default
            #line hidden
            
            #line 226 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.GeneralPurchaseAccountCombo.IsKeyboardFocusWithinChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.AccountComboBox_FocusWithinChanged);
            
            #line default
            #line hidden
            return;
            case 4:
            this.GeneralSalesAccountCombo = ((System.Windows.Controls.ComboBox)(target));
            
            #line 248 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.GeneralSalesAccountCombo.KeyUp += new System.Windows.Input.KeyEventHandler(this.AccountComboBox_KeyUp);
            
            #line default
            #line hidden
            
            #line 249 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.GeneralSalesAccountCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AccountComboBox_SelectionChanged);
            
            #line default
            #line hidden
            
            #line 250 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.GeneralSalesAccountCombo.IsKeyboardFocusWithinChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.AccountComboBox_FocusWithinChanged);
            
            #line default
            #line hidden
            return;
            case 5:
            this.IcbperAccountCombo = ((System.Windows.Controls.ComboBox)(target));
            
            #line 273 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.IcbperAccountCombo.KeyUp += new System.Windows.Input.KeyEventHandler(this.AccountComboBox_KeyUp);
            
            #line default
            #line hidden
            
            #line 274 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.IcbperAccountCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AccountComboBox_SelectionChanged);
            
            #line default
            #line hidden
            
            #line 275 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.IcbperAccountCombo.IsKeyboardFocusWithinChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.AccountComboBox_FocusWithinChanged);
            
            #line default
            #line hidden
            return;
            case 6:
            this.OtrosTributosAccountCombo = ((System.Windows.Controls.ComboBox)(target));
            
            #line 297 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.OtrosTributosAccountCombo.KeyUp += new System.Windows.Input.KeyEventHandler(this.AccountComboBox_KeyUp);
            
            #line default
            #line hidden
            
            #line 298 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.OtrosTributosAccountCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AccountComboBox_SelectionChanged);
            
            #line default
            #line hidden
            
            #line 299 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.OtrosTributosAccountCombo.IsKeyboardFocusWithinChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.AccountComboBox_FocusWithinChanged);
            
            #line default
            #line hidden
            return;
            case 7:
            this.IcbperVentaAccountCombo = ((System.Windows.Controls.ComboBox)(target));
            
            #line 322 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.IcbperVentaAccountCombo.KeyUp += new System.Windows.Input.KeyEventHandler(this.AccountComboBox_KeyUp);
            
            #line default
            #line hidden
            
            #line 323 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.IcbperVentaAccountCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AccountComboBox_SelectionChanged);
            
            #line default
            #line hidden
            
            #line 324 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.IcbperVentaAccountCombo.IsKeyboardFocusWithinChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.AccountComboBox_FocusWithinChanged);
            
            #line default
            #line hidden
            return;
            case 8:
            this.OtrosTributosVentaAccountCombo = ((System.Windows.Controls.ComboBox)(target));
            
            #line 346 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.OtrosTributosVentaAccountCombo.KeyUp += new System.Windows.Input.KeyEventHandler(this.AccountComboBox_KeyUp);
            
            #line default
            #line hidden
            
            #line 347 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.OtrosTributosVentaAccountCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AccountComboBox_SelectionChanged);
            
            #line default
            #line hidden
            
            #line 348 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.OtrosTributosVentaAccountCombo.IsKeyboardFocusWithinChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.AccountComboBox_FocusWithinChanged);
            
            #line default
            #line hidden
            return;
            case 9:
            this.ToggleDetracciones = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 10:
            this.DetraccionAccountCombo = ((System.Windows.Controls.ComboBox)(target));
            
            #line 401 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.DetraccionAccountCombo.KeyUp += new System.Windows.Input.KeyEventHandler(this.AccountComboBox_KeyUp);
            
            #line default
            #line hidden
            
            #line 402 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.DetraccionAccountCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AccountComboBox_SelectionChanged);
            
            #line default
            #line hidden
            
            #line 403 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.DetraccionAccountCombo.IsKeyboardFocusWithinChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.AccountComboBox_FocusWithinChanged);
            
            #line default
            #line hidden
            return;
            case 11:
            this.RetencionAccountCombo = ((System.Windows.Controls.ComboBox)(target));
            
            #line 425 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.RetencionAccountCombo.KeyUp += new System.Windows.Input.KeyEventHandler(this.AccountComboBox_KeyUp);
            
            #line default
            #line hidden
            
            #line 426 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.RetencionAccountCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AccountComboBox_SelectionChanged);
            
            #line default
            #line hidden
            
            #line 427 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.RetencionAccountCombo.IsKeyboardFocusWithinChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.AccountComboBox_FocusWithinChanged);
            
            #line default
            #line hidden
            return;
            case 12:
            this.ComisionAccountCombo = ((System.Windows.Controls.ComboBox)(target));
            
            #line 449 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.ComisionAccountCombo.KeyUp += new System.Windows.Input.KeyEventHandler(this.AccountComboBox_KeyUp);
            
            #line default
            #line hidden
            
            #line 450 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.ComisionAccountCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AccountComboBox_SelectionChanged);
            
            #line default
            #line hidden
            
            #line 451 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.ComisionAccountCombo.IsKeyboardFocusWithinChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.AccountComboBox_FocusWithinChanged);
            
            #line default
            #line hidden
            return;
            case 13:
            this.ToggleNoIdentificados = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 14:
            this.UnidentifiedIncomeAccountCombo = ((System.Windows.Controls.ComboBox)(target));
            
            #line 492 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.UnidentifiedIncomeAccountCombo.KeyUp += new System.Windows.Input.KeyEventHandler(this.AccountComboBox_KeyUp);
            
            #line default
            #line hidden
            
            #line 493 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.UnidentifiedIncomeAccountCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AccountComboBox_SelectionChanged);
            
            #line default
            #line hidden
            
            #line 494 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.UnidentifiedIncomeAccountCombo.IsKeyboardFocusWithinChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.AccountComboBox_FocusWithinChanged);
            
            #line default
            #line hidden
            return;
            case 15:
            this.UnidentifiedExpenseAccountCombo = ((System.Windows.Controls.ComboBox)(target));
            
            #line 516 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.UnidentifiedExpenseAccountCombo.KeyUp += new System.Windows.Input.KeyEventHandler(this.AccountComboBox_KeyUp);
            
            #line default
            #line hidden
            
            #line 517 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.UnidentifiedExpenseAccountCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AccountComboBox_SelectionChanged);
            
            #line default
            #line hidden
            
            #line 518 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            this.UnidentifiedExpenseAccountCombo.IsKeyboardFocusWithinChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.AccountComboBox_FocusWithinChanged);
            
            #line default
            #line hidden
            return;
            case 16:
            this.ToggleGlosa = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 17:
            
            #line 602 "..\..\..\..\..\..\src\Solvedex.Desktop\Views\AppearanceSettingsView.xaml"
            ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveAndRestartButton_Click);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore CS1591
