// Stand-in for ASP.NET's WebPartManager and display modes, which Mono's System.Web lacks: the
// manager on a page is what GetCurrentWebPartManager returns for it, and setting DisplayMode
// (kept in view state) raises DisplayModeChanged with the old mode.
using System;
using System.Web.UI;

namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartDisplayMode
    {
        public WebPartDisplayMode(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class WebPartDisplayModeEventArgs : EventArgs
    {
        public WebPartDisplayModeEventArgs(WebPartDisplayMode oldDisplayMode)
        {
            OldDisplayMode = oldDisplayMode;
        }

        public WebPartDisplayMode OldDisplayMode { get; private set; }
    }

    public delegate void WebPartDisplayModeEventHandler(object sender, WebPartDisplayModeEventArgs e);

    public class WebPartManager : Control
    {
        public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode("Browse");
        public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode("Edit");

        public event WebPartDisplayModeEventHandler DisplayModeChanged;

        public WebPartDisplayMode DisplayMode
        {
            get { return (ViewState["DisplayMode"] as string) == EditDisplayMode.Name ? EditDisplayMode : BrowseDisplayMode; }
            set
            {
                // Any mode is accepted here and only DisplayModeChanged is raised, while ASP.NET
                // first raises DisplayModeChanging and throws for a mode the manager does not
                // support.
                WebPartDisplayMode oldMode = DisplayMode;
                ViewState["DisplayMode"] = value.Name;
                if (oldMode != value && DisplayModeChanged != null)
                    DisplayModeChanged(this, new WebPartDisplayModeEventArgs(oldMode));
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
        }

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return (WebPartManager)page.Items[typeof(WebPartManager)];
        }
    }
}
