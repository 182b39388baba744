#pragma warning disable 1591

namespace Bralator.Loading {
    
    
    /// <summary>
    /// LoadingAnimation
    /// </summary>
    public partial class LoadingAnimation : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        
        #line 15 "..\LoadingAnimation.xaml"
        internal System.Windows.Media.Animation.BeginStoryboard ProgressAnimation_BeginStoryboard;
        
        #line default
        #line hidden
        
        
        #line 22 "..\LoadingAnimation.xaml"
        internal System.Windows.Controls.Canvas LayoutRoot;
        
        #line default
        #line hidden
        
        
        #line 26 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block;
        
        #line default
        #line hidden
        
        
        #line 27 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block1;
        
        #line default
        #line hidden
        
        
        #line 28 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block2;
        
        #line default
        #line hidden
        
        
        #line 29 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block3;
        
        #line default
        #line hidden
        
        
        #line 30 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block4;
        
        #line default
        #line hidden
        
        
        #line 31 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block5;
        
        #line default
        #line hidden
        
        
        #line 32 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block6;
        
        #line default
        #line hidden
        
        
        #line 33 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block7;
        
        #line default
        #line hidden
        
        
        #line 34 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block8;
        
        #line default
        #line hidden
        
        
        #line 35 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block9;
        
        #line default
        #line hidden
        
        
        #line 36 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block10;
        
        #line default
        #line hidden
        
        
        #line 37 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block11;
        
        #line default
        #line hidden
        
        
        #line 38 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block12;
        
        #line default
        #line hidden
        
        
        #line 39 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block13;
        
        #line default
        #line hidden
        
        
        #line 40 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block14;
        
        #line default
        #line hidden
        
        
        #line 41 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block15;
        
        #line default
        #line hidden
        
        
        #line 42 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block16;
        
        #line default
        #line hidden
        
        
        #line 43 "..\LoadingAnimation.xaml"
        internal System.Windows.Shapes.Path block17;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        public LoadingAnimation() {
            InitializeComponent();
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
            System.Uri resourceLocater = new System.Uri("/Bralator;component/loading/loadinganimation.xaml", System.UriKind.Relative);
            
            #line 1 "..\LoadingAnimation.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.ProgressAnimation_BeginStoryboard = ((System.Windows.Media.Animation.BeginStoryboard)(target));
            return;
            case 2:
            this.LayoutRoot = ((System.Windows.Controls.Canvas)(target));
            return;
            case 3:
            this.block = ((System.Windows.Shapes.Path)(target));
            return;
            case 4:
            this.block1 = ((System.Windows.Shapes.Path)(target));
            return;
            case 5:
            this.block2 = ((System.Windows.Shapes.Path)(target));
            return;
            case 6:
            this.block3 = ((System.Windows.Shapes.Path)(target));
            return;
            case 7:
            this.block4 = ((System.Windows.Shapes.Path)(target));
            return;
            case 8:
            this.block5 = ((System.Windows.Shapes.Path)(target));
            return;
            case 9:
            this.block6 = ((System.Windows.Shapes.Path)(target));
            return;
            case 10:
            this.block7 = ((System.Windows.Shapes.Path)(target));
            return;
            case 11:
            this.block8 = ((System.Windows.Shapes.Path)(target));
            return;
            case 12:
            this.block9 = ((System.Windows.Shapes.Path)(target));
            return;
            case 13:
            this.block10 = ((System.Windows.Shapes.Path)(target));
            return;
            case 14:
            this.block11 = ((System.Windows.Shapes.Path)(target));
            return;
            case 15:
            this.block12 = ((System.Windows.Shapes.Path)(target));
            return;
            case 16:
            this.block13 = ((System.Windows.Shapes.Path)(target));
            return;
            case 17:
            this.block14 = ((System.Windows.Shapes.Path)(target));
            return;
            case 18:
            this.block15 = ((System.Windows.Shapes.Path)(target));
            return;
            case 19:
            this.block16 = ((System.Windows.Shapes.Path)(target));
            return;
            case 20:
            this.block17 = ((System.Windows.Shapes.Path)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
