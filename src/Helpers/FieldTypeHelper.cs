/*
 * Turns directory values into HTML fragments for cells: mailto links, user links in one of three
 * modes, photo tags from a URL template, presence icons and a manager's common name. Presence
 * markup comes from the shared presenceHtmlCode template, whose span is left open for callers to
 * close.
 */
using System;
using System.Web;
using System.Web.Caching;
using System.Web.Hosting;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.DirectoryServices;

namespace UsersADBrowser.Helpers
{
    public static class FieldTypeHelper
    {

        private const string _defaultImage = "/_layouts/UsersADBrowser/img/person.png";

        #region FormatField Methods

        public static string FormatEmailField(string val)
        {
            return "<a href=\"mailto:" + val + "\">" + val + "</a>";
        }


        /// <summary>
        /// Each mode passes the URL-encoded account as accountname; an unknown mode returns an
        /// empty string.
        /// </summary>
        public static string FormatLinkField(string val, string param, string exturl, WebParts.eUserLinkMode linkMode)
        {
            if (linkMode == WebParts.eUserLinkMode.DialogWindow)
            {
                return "<a href=\"javascript:UserClick('accountname=" + HttpUtility.UrlEncode(param) + "');\">" + val + "</a>";
            }
            else if (linkMode == WebParts.eUserLinkMode.Page)
            {
                return "<a href=\"/_layouts/UsersADBrowser/UserInfo.aspx?accountname=" + HttpUtility.UrlEncode(param) + "\" target=\"_blank\">" + val + "</a>";
            }
            else if (linkMode == WebParts.eUserLinkMode.ExternalPage)
            {
                return "<a href=\"" + exturl + "?accountname=" + HttpUtility.UrlEncode(param) + "\" target=\"_blank\">" + val + "</a>";
            }
            return "";
        }

        public static string FormatImageField(string val, string imageUrl, int width)
        {
            // The width attribute is added only for a positive width.
            return "<img src=\"" + HttpUtility.HtmlAttributeEncode(ReplaceTmplData(val, imageUrl)) + "\" border=\"0\" " + (width > 0 ? "width=\"" + width + "\"" : "") + " onerror=\"javascript:DisplayDefaultImage(this);\" />";
        }

        public static string FormatPresenceField(string val, string type)
        {
            string strReturn = "";
            if (type != "")
            {
                strReturn = presenceHtmlCode.Replace("{SIPADDRESS}", HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(val))).Replace("{GUID}", Guid.NewGuid().ToString()).Replace("{TYPE}", type) + "</span>";
            }
            return strReturn;
        }

        /// <summary>
        /// {SIPADDRESS} sits in a JavaScript string inside an attribute, hence callers' double
        /// encoding; {GUID} makes each icon id distinct.
        /// </summary>
        public static string presenceHtmlCode = @"<span><img border=""0"" height=""12"" src=""/_layouts/images/imnhdr.gif"" align=""absmiddle"" onload=""IMNRC('{SIPADDRESS}', this)"" ShowOfflinePawn=""1"" alt="""" " + @"style=""padding-right: 3px; padding-left: 3px; padding-top: 3px; padding-bottom: 3px"" id=""user_{GUID}_im,type={TYPE}"">";


        public static string FormatManagerField(string val)
        {
            // Splits only at unescaped commas: "CN=Admin\, Main,OU=Staff" gives "Admin, Main"; no
            // CN component gives an empty string.
            string[] arrDist = System.Text.RegularExpressions.Regex.Split(val, @"(?<!\\),");
            for (int i=0; i < arrDist.Length; i++)
            {
                if (arrDist[i].Trim().StartsWith("CN="))
                {
                    return arrDist[i].Trim().Substring(3).Replace("\\,", ",");
                }
            }
            return "";
        }


        private static string ReplaceTmplData(string val, string imageUrl)
        {
            if (imageUrl == "")
                return _defaultImage;

            string[] arrVal = val.Split('@');
            string strLogin = arrVal[0];
            string[] arrDomain = arrVal[1].Split('.');
            string strDomain = arrDomain[0];
            return imageUrl.Trim().Replace("{LOGIN}", strLogin).Replace("{DOMAIN}", strDomain);
        }

        #endregion





    }
}
