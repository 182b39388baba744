#pragma warning disable 1591

namespace Bralator {
    
    
    /// <summary>
    /// Auditlog
    /// </summary>
    public partial class Auditlog : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        #line 12 "..\..\..\Auditlog.xaml"
        internal System.Windows.Controls.ScrollViewer textSv;
        
        #line default
        #line hidden
        
        #line 13 "..\..\..\Auditlog.xaml"
        internal System.Windows.Controls.TextBox auditTb;
        
        #line default
        #line hidden
        
        #line 14 "..\..\..\Auditlog.xaml"
        internal System.Windows.Controls.Button clipBtn;
        
        #line default
        #line hidden
        
        #line 24 "..\..\..\Auditlog.xaml"
        internal System.Windows.Controls.Button mailBtn;
        
        #line default
        #line hidden
        
        #line 25 "..\..\..\Auditlog.xaml"
        internal System.Windows.Documents.Hyperlink hLink;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.7.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/Bralator;component/auditlog.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\Auditlog.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.7.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.Closing += new System.ComponentModel.CancelEventHandler(this.AuditlogClosing);
            return;
            case 2:
            this.textSv = ((System.Windows.Controls.ScrollViewer)(target));
            return;
            case 3:
            this.auditTb = ((System.Windows.Controls.TextBox)(target));
            return;
            case 4:
            this.clipBtn = ((System.Windows.Controls.Button)(target));
            
            #line 14 "..\..\..\Auditlog.xaml"
            this.clipBtn.Click += new System.Windows.RoutedEventHandler(this.ClipBtnClick);
            
            #line default
            #line hidden
            return;
            case 5:
            this.mailBtn = ((System.Windows.Controls.Button)(target));
            return;
            case 6:
            this.hLink = ((System.Windows.Documents.Hyperlink)(target));
            
            #line 25 "..\..\..\Auditlog.xaml"
            this.hLink.RequestNavigate += new System.Windows.Navigation.RequestNavigateEventHandler(this.HyperlinkRequestNavigate);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
