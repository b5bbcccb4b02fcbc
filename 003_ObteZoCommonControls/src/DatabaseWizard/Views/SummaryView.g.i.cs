namespace ObteZo.CommonControls.DatabaseWizard.Views {
    
    
    /// <summary>
    /// SummaryView
    /// </summary>
    public class SummaryView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        #region Fields
        
        private bool _contentLoaded;
        #endregion
        
        public SummaryView() {
            InitializeComponent();
            this.DataContext = ObteZo.CommonControls.DatabaseWizard.ViewModels.SummaryViewModel.Current;
        }
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/ObteZo.CommonControls;component/databasewizard/views/summaryview.x" +
                    "aml", System.UriKind.Relative);
            
            #line 1 "..\..\..\DatabaseWizard\Views\SummaryView.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            this._contentLoaded = true;
        }
    }
}
