// Stand-in for SharePoint, the host that loads the web part: only the types that the project's
// code names, doing no more than lets that code run on a plain ASP.NET page.
using System;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        // Mono's WebPart throws NotImplementedException here, and a Panel's rendering reads it.
        public override ContentDirection Direction
        {
            get { return ContentDirection.NotSet; }
            set { }
        }

        private static readonly FieldInfo _controlsField = typeof(Control).GetField("_controls", BindingFlags.NonPublic | BindingFlags.Instance);

        // Mono's Part hands out a collection of its own that is never rendered nor searched: give
        // back the control's own, once the child controls are created, as ASP.NET's Part does.
        public override ControlCollection Controls
        {
            get
            {
                EnsureChildControls();
                if (_controlsField.GetValue(this) == null)
                    _controlsField.SetValue(this, CreateControlCollection());
                return (ControlCollection)_controlsField.GetValue(this);
            }
        }

        // The host has a web part's child controls made before its view state is loaded, so that
        // their state finds them whole (a grid's columns included) on a postback.
        protected override void TrackViewState()
        {
            base.TrackViewState();
            EnsureChildControls();
        }
    }

    public class SPWebPartManager : System.Web.UI.WebControls.WebParts.WebPartManager
    {
    }

    public enum Storage
    {
        Shared
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string name)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class WebPartStorageAttribute : Attribute
    {
        public WebPartStorageAttribute(Storage storage)
        {
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class LayoutsPageBase : System.Web.UI.Page
    {
    }
}
