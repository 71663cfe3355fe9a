/*
 * Declares a SharePoint layouts page deriving from LayoutsPageBase; it adds no members, so all
 * behaviour is inherited.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace UsersADBrowser.Pages
{
    public class UserInfo : LayoutsPageBase
    {
    }
}
