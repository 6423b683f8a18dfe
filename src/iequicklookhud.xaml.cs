using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Markup;

namespace iExplorer
{
    // Token: 0x0200004F RID: 79
    internal class IEQuickLookHUD : Window, IComponentConnector
    {
        // Token: 0x060004D4 RID: 1236 RVA: 0x0001E2BA File Offset: 0x0001C4BA
        public IEQuickLookHUD()
        {
            this.InitializeComponent();
        }

        // Token: 0x060004D5 RID: 1237 RVA: 0x0001E2C8 File Offset: 0x0001C4C8
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (this._contentLoaded)
            {
                return;
            }
            this._contentLoaded = true;
            Uri resourceLocator = new Uri("/iBrowse;component/main%20window/main%20view%20area/preview/iequicklookhud.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        // Token: 0x060004D6 RID: 1238 RVA: 0x00002A88 File Offset: 0x00000C88
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            this._contentLoaded = true;
        }

        private bool _contentLoaded;
    }
}
