/*
 * Shows one directory user's details in a DetailsView, chosen by the accountname query-string
 * value in login@domain form. Page_Init parses LDAPProperties and builds one bound field per
 * attribute, after an optional photo field. Page_Load then fetches a one-row DataTable through
 * UsersADBrowserHelper.GetUserFromAD, caches it and binds it. Binding raises dvUserInfo_DataBound,
 * which rewrites cells in place as photo, mailto, manager-name and presence HTML. Init must run
 * before Load, because the field order built there decides which row holds which attribute.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data;
using UsersADBrowser.Helpers;

namespace UsersADBrowser.Controls
{
    public class UserInfoControl : System.Web.UI.UserControl
    {

        private const string _resourceGlobalName = "UsersADBrowser";

        protected DetailsView dvUserInfo;
        protected Label lblErrorMsg;

        private bool _isShowPhoto = false;
        public bool IsShowPhoto
        {
            get { return _isShowPhoto; }
            set { _isShowPhoto = value; }
        }

        private bool _isShowPresence = false;
        public bool IsShowPresence
        {
            get { return _isShowPresence; }
            set { _isShowPresence = value; }
        }

        /// <summary>
        /// Comma-separated LDAP attribute names, e.g. "displayName, mail, manager"; the order sets
        /// the row order of the view.
        /// </summary>
        private string _ldapProperties = "";
        public string LDAPProperties
        {
            get { return _ldapProperties; }
            set { _ldapProperties = value; }
        }

        /// <summary>
        /// Photo URL template whose {LOGIN} and {DOMAIN} tokens are filled from the account name;
        /// empty yields the fixed default image.
        /// </summary>
        private string _imageFormatUrl = "";
        public string ImageFormatUrl
        {
            get { return _imageFormatUrl; }
            set { _imageFormatUrl = value; }
        }

        private int _imageDetailsWidth = 0;
        public int ImageWidth
        {
            get { return _imageDetailsWidth; }
            set { _imageDetailsWidth = value; }
        }

        /// <summary>
        /// Minutes a fetched table stays cached, as an absolute expiry counted from the fetch.
        /// </summary>
        private int _cachingTime = 20;
        public int CachingTime
        {
            get { return _cachingTime; }
            set { _cachingTime = value; }
        }


        string strAccountName = "";

        /// <summary>
        /// Values2Lower lowercases the array in place and returns it, so both fields refer to the
        /// same trimmed, lower-case array.
        /// </summary>
        string[] _arrProps, _arrPropsInLower;

        /// <summary>
        /// Filled in Page_Load and read by dvUserInfo_DataBound; both stay empty when presence is
        /// off or the user has neither address.
        /// </summary>
        string strAddress = "";
        string strAddressType = "";



        #region Page Init/Load Methods


        protected void Page_Init(object sender, EventArgs e)
        {
            lblErrorMsg.Visible = false;
            dvUserInfo.DataBound += new EventHandler(dvUserInfo_DataBound);
            InitUserDetaisView();
        }

        protected void Page_Load(object sender, EventArgs e)
        {


            // A missing accountname gives an empty string, which GetUserFromAD cannot split at
            // '@', so the exception ends up in lblErrorMsg.
            strAccountName = Context.Request.QueryString["accountname"] != null ? Context.Request.QueryString["accountname"].Trim() : "";

            try
            {
                System.Data.DataTable dtUserInfo = null;

                //caching
                string strCachingPrefix = "UsersADBrowser.UserInfo." + strAccountName + "." +
                            LDAPProperties + "." + _isShowPhoto + "." + _isShowPresence + "." + _imageFormatUrl + "." + _cachingTime;

                // The key covers the account and every display setting, so differently configured
                // controls keep separate entries; an empty table for an unknown account is cached
                // too.
                string strMd5Val = UsersADBrowserHelper.GetMD5(strCachingPrefix);
                object objUserInfoCache = System.Web.HttpContext.Current.Cache[strMd5Val];
                if (objUserInfoCache == null)
                {
                    //get data from AD
                    dtUserInfo = UsersADBrowserHelper.GetUserFromAD(strAccountName, _arrProps, _isShowPhoto, _isShowPresence);
                    //caching
                    System.Web.HttpContext.Current.Cache.Insert(strMd5Val, dtUserInfo,
                        null, System.DateTime.Now.AddMinutes(_cachingTime), System.Web.Caching.Cache.NoSlidingExpiration,
                        System.Web.Caching.CacheItemPriority.Normal,
                        null);
                }
                else
                {
                    dtUserInfo = (DataTable)objUserInfoCache;
                }

                //get sip and email
                if (dtUserInfo.Rows.Count > 0 && _isShowPresence)
                {
                    string strPresence = dtUserInfo.Rows[0]["UserPresence"].ToString();
                    string[] arrPresence = strPresence.Split(';');
                    string sip = arrPresence[0].Trim();
                    string mail = arrPresence[1].Trim();

                    if (sip != "")
                    {
                        strAddress = sip;
                        strAddressType = "sip";
                    }
                    else if (mail != "")
                    {
                        strAddress = mail;
                        strAddressType = "smtp";
                    }
                }
                dvUserInfo.DataSource = dtUserInfo;
                // DataBind raises dvUserInfo_DataBound synchronously, so strAddress must be set
                // before this call.
                dvUserInfo.DataBind();
            }
            catch (Exception ex)
            {
                lblErrorMsg.Visible = true;
                lblErrorMsg.Text = "GetUserFromAD error: " + ex.Message + "<br/>";
            }
        }

        /// <summary>
        /// Initializes the user detais view.
        /// </summary>
        private void InitUserDetaisView()
        {
            try
            {
                _arrProps = LDAPProperties.Replace(" ", "").Split(',');
                _arrPropsInLower = UsersADBrowserHelper.Values2Lower(_arrProps);

                // The photo field comes first, shifting every attribute row down by one;
                // dvUserInfo_DataBound offsets by iRowDiff.
                if (IsShowPhoto)
                {
                    BoundField fieldImage = new BoundField();
                    fieldImage.DataField = "UserPhoto";
                    fieldImage.HeaderText = HttpContext.GetGlobalResourceObject(_resourceGlobalName, "UserPhoto").ToString();
                    dvUserInfo.Fields.Add(fieldImage);
                }

                for (int i = 0; i < _arrProps.Length; i++)
                {
                    BoundField field = new BoundField();
                    field.DataField = _arrProps[i].Trim();
                    // Encoding is off because GetUserFromAD already HTML-encodes values and
                    // inserts <br /> tags.
                    field.HtmlEncode = false;

                    // A missing header resource makes ToString throw; the empty catch leaves that
                    // field headerless instead of aborting the loop.
                    try
                    {
                        field.HeaderText = HttpContext.GetGlobalResourceObject(_resourceGlobalName, _arrProps[i].Trim()).ToString();
                    }
                    catch
                    {
                    }
                    dvUserInfo.Fields.Add(field);
                }
            }
            catch (Exception ex)
            {
                lblErrorMsg.Visible = true;
                lblErrorMsg.Text = "InitUserDetaisView error: " + ex.Message + "<br/>";
            }
        }

        /// <summary>
        /// Handles the DataBound event of the dvUserInfo control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void dvUserInfo_DataBound(object sender, EventArgs e)
        {
            if (dvUserInfo.Rows.Count == 0)
                return;

            // Rows follow field order; with photo on and "displayName, mail, manager", mail is row
            // 2 and manager row 3.
            int iRowDiff = IsShowPhoto ? 1 : 0;
            if (IsShowPhoto)
                dvUserInfo.Rows[0].Cells[1].Text = FieldTypeHelper.FormatImageField(strAccountName, this.ImageFormatUrl, _imageDetailsWidth);

            int iPos = Array.IndexOf(_arrPropsInLower, "mail");
            if (iPos != -1)
            {
                dvUserInfo.Rows[iPos + iRowDiff].Cells[1].Text = FieldTypeHelper.FormatEmailField(dvUserInfo.Rows[iPos + iRowDiff].Cells[1].Text);
            }


            iPos = Array.IndexOf(_arrPropsInLower, "manager");
            if (iPos != -1)
            {
                dvUserInfo.Rows[iPos + iRowDiff].Cells[1].Text = FieldTypeHelper.FormatManagerField(dvUserInfo.Rows[iPos + iRowDiff].Cells[1].Text);
            }

            if (IsShowPresence && strAddress != "")
            {
                // The icon is prepended to the first attribute row, and the template's open span
                // is closed after the existing cell text.
                dvUserInfo.Rows[iRowDiff].Cells[1].Text = FieldTypeHelper.presenceHtmlCode.Replace("{SIPADDRESS}", HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(strAddress))).Replace("{GUID}", Guid.NewGuid().ToString()).Replace("{TYPE}", strAddressType) + dvUserInfo.Rows[iRowDiff].Cells[1].Text + "</span>";
            }
        }

        #endregion


    }
}
