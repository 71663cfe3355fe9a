/*
 * Shows an Active Directory browser as a SharePoint web part: a tree of organizational units next
 * to a grid of users, both built from a template control. InitControls looks up the template's
 * controls by ID, wires their events and builds the grid columns from the configured properties.
 * On the first request OnLoad reads the "path" and "q" query values and fills the tree and the
 * list. Paging, sorting and the subtree checkbox refill the list on postback, while search and
 * leaving edit mode redirect. The tree XML and the user table are kept in the ASP.NET cache under
 * MD5 keys built from the settings and the part's ClientID, and the export button writes the
 * current list as an HTML table served as an Excel download.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Text;
using System.DirectoryServices;
using System.Data;
using Microsoft.SharePoint.WebPartPages;
using UsersADBrowser.Helpers;

namespace UsersADBrowser.WebParts
{
    /// <summary>
    /// Sets the XML namespace used when this part's properties are serialized with XmlSerializer.
    /// </summary>
    [XmlRoot(Namespace = "UsersADBrowser")]
    public class UsersADBrowserWP : WebPartTemplater
    {
        #region Fields and Constants
        /// <summary>
        /// Template control file; OnInit assigns it to TemplateFileName.
        /// </summary>
        private const string _templateFileName = "Browser.ascx";
		/// <summary>
		/// Template directory, assigned to WPDirName in the constructor.
		/// </summary>
		private const string _templateDirName = @"UsersADBrowser";
        /// <summary>
        /// Global resource class name used to look up column header texts.
        /// </summary>
        private const string _resourceGlobalName = @"UsersADBrowser";

        /// <summary>
        /// Template controls assigned by InitControls. They stay null until then, and tvOU being
        /// null is the test for a part without a template.
        /// </summary>
        private XmlDataSource xmlOUTreeData;
        private TreeView tvOU;
        private DataGrid dgUserList;
        private CheckBox chSubTree;
        private TextBox txtSearch;
        private ImageButton btnSearch;
        private LinkButton btnExport;
        private PlaceHolder phSplitterCode;		
		private Label lblTotalValue;

        /// <summary>
        /// Value of the "path" query parameter: the tree ValuePath of the selected unit, or "" when
        /// it is absent.
        /// </summary>
        private string strPathParam;
        private string strSearchQuery;
		/// <summary>
		/// Raw stored value. The getter substitutes the default naming context while this is empty.
		/// </summary>
		private string _ldapStartPath = "";
        private string _ldapUsersFilter = "";
        private string _ldapProperties = "";
        private string _ldapSortProperty = "";
        private string _excludeOUs = "";
        private string _ldapLinkProperty = "";
        private string _externalPageUrl = "";
        private string _imageFormatUrl = "";
        private bool _isShowPhoto = false;
        private bool _isShowPresence = false;
        private bool _isSorting = false;

        /// <summary>
        /// Property names from LDAPProperties with spaces removed, filled by InitUserListGrid.
        /// Their order fixes the order of the property columns in the grid.
        /// </summary>
        private string[] _arrProps;
        /// <summary>
        /// Lower-cased copy of _arrProps so dgUserList_ItemDataBound can find the link, mail and
        /// manager columns regardless of case.
        /// </summary>
        private string[] _arrPropsInLower;    

        public enum eViewMode
        {
            Full,
            UserList
        }
        /// <summary>
        /// Full shows the tree, checkbox and splitter beside the grid. UserList hides them in
        /// CheckViewMode and skips loading the tree.
        /// </summary>
        private eViewMode _viewMode = eViewMode.Full;

        private int _imageListWidth = 62;
        /// <summary>
        /// Minutes until the tree cache entry expires. The value is also part of the cache key, so
        /// changing it starts a new entry.
        /// </summary>
        private int _cachingTimeOU = 120;
        private int _cachingTimeUserList = 120;

        /// <summary>
        /// Passed with ExternalPageUrl to FormatLinkField to decide how the link column is
        /// rendered.
        /// </summary>
        eUserLinkMode _linkMode = eUserLinkMode.Page;
        #endregion

        [FriendlyName("LDAP Path start entry"),
        Category("UsersADBrowser Parameters"),
        WebPartStorage(Storage.Shared),
        Browsable(true)]
        public string LDAPStartPath
        {
            // An empty stored value falls back to the helper's default naming context, so the tree
            // starts at the domain root.
            get { return String.IsNullOrEmpty(_ldapStartPath) ? UsersADBrowserHelper.GetDefaultNamingContext() : _ldapStartPath; }
            set
            {
                // A non-empty value without "DC=" (checked case-insensitively) goes through
                // FormatLdapEntry. A value such as "OU=Sales,DC=corp,DC=local" is stored
                // unchanged, and null or "" is stored as is so the getter's default applies.
                _ldapStartPath = ((value != null) && (value != "") && (value.ToUpper().IndexOf("DC=") == -1)) ? UsersADBrowserHelper.FormatLdapEntry(value) : value;
            }
        }

        [FriendlyName("LDAP Users filter"),
        Category("UsersADBrowser Parameters"),
        WebPartStorage(Storage.Shared),
        Browsable(true)]
        public string LDAPUsersFilter
        {
            // The default selects person objects of class user that have a surname. The
            // bitwise-AND matching rule on userAccountControl with 2 leaves out disabled accounts.
            get { return _ldapUsersFilter == "" ? "(&(objectCategory=Person)(objectClass=User)(sn=*)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))" : _ldapUsersFilter; }
            set { _ldapUsersFilter = value; }
        }        

        [FriendlyName("AD user property attributes for user list (delimiter \",\")"),
        Category("UsersADBrowser Parameters"),
        WebPartStorage(Storage.Shared),
        Browsable(true)]
        public string LDAPProperties
        {
            // Comma-separated list. InitUserListGrid and FillUserList remove spaces before
            // splitting it.
            get { return _ldapProperties == "" ? "sn,givenName,title,department,telephoneNumber,physicalDeliveryOfficeName,mail" : _ldapProperties; }
            set { _ldapProperties = value; }
        }

        [FriendlyName("AD user property attribute for sorting user list"),
        Category("UsersADBrowser Parameters"),
        WebPartStorage(Storage.Shared),
        Browsable(true)]
        public string LDAPSortProperty
        {
            get { return _ldapSortProperty == "" ? "sn" : _ldapSortProperty; }
            set { _ldapSortProperty = value; }
        }

        [FriendlyName("AD user property attribute for the link to a page with detailed info"),
        Category("UsersADBrowser Parameters"),
        WebPartStorage(Storage.Shared),
        Browsable(true)]
        public string LDAPLinkProperty
        {
            // The value is trimmed, and links are drawn only when it names one of the
            // LDAPProperties entries.
            get { return _ldapLinkProperty == "" ? "sn" : _ldapLinkProperty.Trim(); }
            set { _ldapLinkProperty = value; }
        }

        [FriendlyName("List of names of organizational units that should be excluded (delimiter \",\")"),
        Category("UsersADBrowser Parameters"),
        WebPartStorage(Storage.Shared),
        Browsable(true)]
        public string ExcludeOUs
        {
            // Split on commas and lower-cased before use, without trimming. Each name therefore
            // has to be written without spaces around it.
            get { return _excludeOUs == "" ? "Domain Controllers,Trash" : _excludeOUs; }
            set { _excludeOUs = value; }
        }

        [FriendlyName("View mode"),
        Category("UsersADBrowser Parameters"),
        WebPartStorage(Storage.Shared),
        Browsable(true)]
        public eViewMode ViewMode
        {
            get { return _viewMode; }
            set { _viewMode = value; }
        }

        [FriendlyName("User Info mode"),
        Category("UsersADBrowser Parameters"),
        WebPartStorage(Storage.Shared),
        Browsable(true)]
        public eUserLinkMode UserLinkMode
        {
            get { return _linkMode; }
            set { _linkMode = value; }
        }

        [FriendlyName("Address of external page, that displays user info (only for User Info mode = ExternalPage)"),
        Category("UsersADBrowser Parameters"),
        WebPartStorage(Storage.Shared),
        Browsable(true)]
        public string ExternalPageUrl
        {
            get { return _externalPageUrl; }
            set { _externalPageUrl = value; }
        }

        [FriendlyName("Show presence information (uses the status of Office Communicator)"),
        Category("UsersADBrowser Parameters"),
        WebPartStorage(Storage.Shared),
        Browsable(true)]
        public bool IsShowPresence
        {
            get { return _isShowPresence; }
            set { _isShowPresence = value; }
        }  

        [FriendlyName("Show the user photo"),
        Category("UsersADBrowser Parameters"),
        WebPartStorage(Storage.Shared),
        Browsable(true)]
        public bool IsShowPhoto
        {
            get { return _isShowPhoto; }
            set { _isShowPhoto = value; }
        }

        [FriendlyName("Format of url of photos users"),
        Category("UsersADBrowser Parameters"),
        WebPartStorage(Storage.Shared),
        Browsable(true)]
        public string ImageFormatUrl
        {
            get { return _imageFormatUrl; }
            set { _imageFormatUrl = value; }
        }

        [FriendlyName("Width of photos in list"),
        Category("UsersADBrowser Parameters"),
        WebPartStorage(Storage.Shared),
        Browsable(true)]
        public int WidthImageList
        {
            get { return _imageListWidth; }
            set { _imageListWidth = value; }
        }

        [FriendlyName("Allow sorting"),
        Category("UsersADBrowser Parameters"),
        WebPartStorage(Storage.Shared),
        Browsable(true)]
        public bool IsSorting
        {
            // Read only in InitUserListGrid, where it switches grid sorting on.
            get { return _isSorting; }
            set { _isSorting = value; }
        }  

        [FriendlyName("Caching time of organizational units (minutes)"),
        Category("UsersADBrowser Parameters"),
        WebPartStorage(Storage.Shared),
        Browsable(true)]
        public int CachingTimeOU
        {
            get { return _cachingTimeOU; }
            set { _cachingTimeOU = value; }
        }

        [FriendlyName("Caching time of user list (minutes)"),
        Category("UsersADBrowser Parameters"),
        WebPartStorage(Storage.Shared),
        Browsable(true)]
        public int CachingTimeUserList
        {
            get { return _cachingTimeUserList; }
            set { _cachingTimeUserList = value; }
        }

        public UsersADBrowserWP()
        {
            // Set in the constructor, so the directory is known before OnInit runs.
            this.WPDirName = _templateDirName;
        }

        #region Event Handlers
        #region span web part element

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Names the template file that, together with WPDirName, identifies Browser.ascx.
            TemplateFileName = _templateFileName;
        }

        #endregion

        #region InitControls - EventHandlers binding

        /// <summary>
        /// Runs with the template's root control. Each control is fetched by ID and cast, so the
        /// template must contain every ID used here with a matching type.
        /// </summary>
        protected override void InitControls(System.Web.UI.Control ctl)
        {
            // Leaving edit mode triggers a redirect in WebPartManager_DisplayModeChanged.
            this.CurrentWebPartManager.DisplayModeChanged
                += new WebPartDisplayModeEventHandler(this.WebPartManager_DisplayModeChanged);

            chSubTree = (CheckBox)GetControl(ctl, "chSubTree");
            chSubTree.CheckedChanged += new EventHandler(chSubTree_CheckedChanged);

            txtSearch = (TextBox)GetControl(ctl, "txtSearch");
            btnSearch = (ImageButton)GetControl(ctl, "btnSearch");
            btnSearch.Click += new ImageClickEventHandler(btnSearch_Click);

            btnExport = (LinkButton)GetControl(ctl, "btnExport");
            btnExport.Click += new EventHandler(btnExport_Click);

            phSplitterCode = (PlaceHolder)GetControl(ctl, "phSplitterCode");

            xmlOUTreeData = (XmlDataSource)GetControl(ctl, "xmlOUTreeData");
            // The XmlDataSource keeps no cache of its own because FillTreeViewOU already caches
            // the tree XML in the ASP.NET cache.
            xmlOUTreeData.EnableCaching = false;

            tvOU = (TreeView)GetControl(ctl, "tvOU");
            // Each node gets a navigate URL as it is bound, so selecting a unit reloads the page
            // with its path.
            tvOU.TreeNodeDataBound += new TreeNodeEventHandler(tvOU_TreeNodeDataBound);
			
			dgUserList = (DataGrid)GetControl(ctl, "dgUserList");
            dgUserList.ItemDataBound += new DataGridItemEventHandler(dgUserList_ItemDataBound);
            dgUserList.PageIndexChanged += new DataGridPageChangedEventHandler(dgUserList_PageIndexChanged);
            dgUserList.ItemCreated += new DataGridItemEventHandler(dgUserList_ItemCreated);
            dgUserList.SortCommand += new DataGridSortCommandEventHandler(dgUserList_SortCommand);

            lblTotalValue = (Label)GetControl(ctl, "lblTotalValue");

            // The columns depend on the photo, presence and sorting settings, which are read here
            // once the grid reference is set.
            InitUserListGrid(dgUserList);
        }

        #endregion

        protected override void OnLoad(EventArgs e)
        {
            // Forces child control creation before the fields set from the template are read.
            this.EnsureChildControls();

            // A missing parameter becomes "" because later code tests these values against "".
            this.strPathParam = this.Context.Request.QueryString["path"] != null ? this.Context.Request.QueryString["path"] : "";
            this.strSearchQuery = this.Context.Request.QueryString["q"] != null ? this.Context.Request.QueryString["q"] : "";

            // The tree and list are filled only on the first request. On postbacks the event
            // handlers refill the list, and the grid's view state keeps the rendered state.
            // Without a template (tvOU unset) only the template's error is shown.
            if (!this.Page.IsPostBack && tvOU != null)
            {
                FillTreeViewOU();
                FillUserList();
                // Puts the active query back in the search box so the user sees what the list is
                // filtered by.
                if (this.strSearchQuery != "")
                {
                    txtSearch.Text = this.strSearchQuery;
                }
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Visibility is applied in PreRender, after load and the postback handlers, according
            // to the current view mode.
            if (tvOU != null)
                this.CheckViewMode();
        }

        /// <summary>
        /// Fill the tree structure of organizational units
        /// </summary>
        private void FillTreeViewOU()
        {
            // In UserList mode the tree is hidden, so no directory query is made for it.
            if (_viewMode == eViewMode.UserList)
            {
                return;
            }

            try
            {
                string[] arrExcludeOUsData = UsersADBrowserHelper.Values2Lower(ExcludeOUs.Split(','));
                string strTreeData = "";
                // The key covers the start path, the exclusions, the caching time and ClientID.
                // Each part instance and each combination of settings therefore gets its own
                // entry, and a settings change means a fresh read.
                string strTreeDataKey = UsersADBrowserHelper.GetMD5("UsersADBrowser.TreeViewOU." + LDAPStartPath + "." + ExcludeOUs + "." + _cachingTimeOU.ToString() + "." + this.ClientID);

                object objCachedTreeData = HttpContext.Current.Cache[strTreeDataKey];
                if (objCachedTreeData == null)
                {
                    // On a cache miss the unit hierarchy is read from the directory as an XML
                    // fragment without a single root.
                    strTreeData = UsersADBrowserHelper.GetOUTreeDataFromAD(LDAPStartPath, arrExcludeOUsData, new StringBuilder());
                    // The expiration is absolute: with 120 minutes the entry is dropped two hours
                    // after insertion, however often it is read.
                    HttpContext.Current.Cache.Insert(strTreeDataKey, strTreeData, null, System.DateTime.Now.AddMinutes(_cachingTimeOU), System.Web.Caching.Cache.NoSlidingExpiration,
                        System.Web.Caching.CacheItemPriority.Normal, null);
                }
                else
                {
                    strTreeData = (string)objCachedTreeData;
                }

                // Wrapping the fragment in one root element makes it a valid XML document for the
                // data source.
                xmlOUTreeData.Data = "<items>" + strTreeData + "</items>";
                xmlOUTreeData.DataBind();
                tvOU.DataSource = xmlOUTreeData; 
                tvOU.DataBind();
                // Everything is collapsed first, so only the branch named in the query ends up
                // open.
                tvOU.CollapseAll();

                if (strPathParam != "")
                {
                    // The query value is the same ValuePath written into NavigateUrl. A path that
                    // matches no node makes FindNode return null, and the exception from Expand is
                    // reported through WPException.
                    TreeNode node = tvOU.FindNode(strPathParam);
                    node.Expand();
                    node.Select();
                    ExpandParents(node);
                }
            }
            catch (Exception ex)
            {
                // Failures are reported through WPException instead of being thrown, so the page
                // still renders.
                WPException = "FillTreeViewOU error - " + ex.Message;
            }
        }		

        /// <summary>
        /// Recurses up through Parent until the root, expanding every ancestor so the selected node
        /// is visible.
        /// </summary>
        private void ExpandParents(TreeNode item)
        {
            item.Expand();
            if (item.Parent != null)
            {
                ExpandParents(item.Parent);
            }
        }

        private void tvOU_TreeNodeDataBound(object sender, TreeNodeEventArgs e)
        {
            // SCRIPT_NAME is the page path without a query string, so following a node drops any
            // "q" search. The value path is URL-encoded because it contains the tree's path
            // separator.
            e.Node.NavigateUrl = this.Context.Request.ServerVariables["SCRIPT_NAME"] + "?path=" + this.Context.Server.UrlEncode(e.Node.ValuePath);
        }		

        /// <summary>
        /// Builds the column order that the cell indexes elsewhere rely on: hidden UserAccount at
        /// index 0, then photo and presence when enabled, then one column per property. With photo
        /// on, presence off and "sn,mail", the cells are 0 account, 1 photo, 2 sn, 3 mail.
        /// </summary>
        private void InitUserListGrid(DataGrid dgUser)
        {
            try
            {
                // Only switches sorting on. The grid's own setting applies when IsSorting is
                // false.
                if (_isSorting)
                {
                    dgUser.AllowSorting = true;
                    dgUser.HeaderStyle.Wrap = false;
                }

                // Removing spaces first makes "sn, mail" yield "sn" and "mail".
                _arrProps = LDAPProperties.Replace(" ", "").Split(',');
                _arrPropsInLower = UsersADBrowserHelper.Values2Lower(_arrProps);

                BoundColumn dgUserAccount = new BoundColumn();
                // The account column is hidden but its value is bound, so the row handler can read
                // UserAccount for photo and link formatting.
                dgUserAccount.Visible = false;
                dgUserAccount.DataField = "UserAccount";
                dgUser.Columns.Add(dgUserAccount);

                if (_isShowPhoto)
                {
                    BoundColumn dgUserPhoto = new BoundColumn();
                    dgUserPhoto.DataField = "UserPhoto";
                    dgUserPhoto.HeaderText = HttpContext.GetGlobalResourceObject(_resourceGlobalName, "UserPhoto").ToString();
                    dgUser.Columns.Add(dgUserPhoto);
                }

                if (_isShowPresence)
                {
                    BoundColumn dgUserPresence = new BoundColumn();
                    dgUserPresence.DataField = "UserPresence";
                    // The presence column has no header text.
                    dgUserPresence.HeaderText = "";
                    dgUser.Columns.Add(dgUserPresence);
                }

                for (int i = 0; i < _arrProps.Length; i++)
                {
                    BoundColumn dgProp = new BoundColumn();
                    dgProp.DataField = _arrProps[i];
                    // The property name is the initial sort expression. ShowHeaderSort later
                    // toggles a " desc" suffix on it.
                    dgProp.SortExpression = _arrProps[i];
                    // A property without a resource entry keeps an empty header and the column is
                    // still added.
                    try
                    {
                        dgProp.HeaderText = HttpContext.GetGlobalResourceObject(_resourceGlobalName, _arrProps[i]).ToString();
                    }
                    catch { }

                    dgUser.Columns.Add(dgProp);
                }
            }
            catch (Exception ex)
            {
                WPException = "InitUserListGrid error - " + ex.Message;
            }
        }

        private void FillUserList()
        {
            try
            {
                string[] arrExcludeOUsData = UsersADBrowserHelper.Values2Lower(ExcludeOUs.Split(','));
                // Turns the tree value path from the query into an LDAP path under the start
                // entry, using the tree's separator.
                string ldapPath = UsersADBrowserHelper.GetLdapPathFromRequest(strPathParam, LDAPStartPath, tvOU.PathSeparator);
                DataTable dataSourceUsers = null;
                // The key covers every setting that changes the fetched table, plus ClientID. The
                // search text and the chosen sort are left out because they are applied to the
                // cached table afterwards.
                string usersListKey = UsersADBrowserHelper.GetMD5("UsersADBrowser.UserList." + ldapPath + "." + LDAPUsersFilter + "." + LDAPSortProperty + "." + LDAPProperties + "." + chSubTree.Checked.ToString() + "." + 
                    _isShowPhoto.ToString() + "." + _isShowPresence.ToString() + "." + ExcludeOUs + "." + _imageFormatUrl + "." + _isSorting.ToString() + "." + _cachingTimeUserList.ToString() + "."
                    + this.ClientID);

                object objCachedUserList = HttpContext.Current.Cache[usersListKey];
                if (objCachedUserList == null)
                {
                    // The property list is split again here rather than taken from _arrProps.
                    dataSourceUsers = UsersADBrowserHelper.GetUsersListFromAD(ldapPath, LDAPUsersFilter, LDAPSortProperty, LDAPProperties.Replace(" ", "").Split(','), chSubTree.Checked,
                            _isShowPhoto, _isShowPresence, arrExcludeOUsData);
                    HttpContext.Current.Cache.Insert(usersListKey, dataSourceUsers, null, System.DateTime.Now.AddMinutes(_cachingTimeUserList), System.Web.Caching.Cache.NoSlidingExpiration,
                        System.Web.Caching.CacheItemPriority.Normal, null);
                }
                else
                {
                    dataSourceUsers = (DataTable)objCachedUserList;
                }

                // The sort expression stored by dgUserList_SortCommand, possibly ending in "
                // desc", so paging and checkbox postbacks keep the chosen order.
                string strSortProperty = this.ViewState["sortUserList"] != null ? this.ViewState["sortUserList"].ToString() : "";
                // The helper runs only when there is a search or a chosen sort. Otherwise the
                // cached table is bound as fetched, in the order of LDAPSortProperty.
                if ((this.strSearchQuery != "") || (strSortProperty != ""))
                {
                    dataSourceUsers = UsersADBrowserHelper.SearchUsersList(dataSourceUsers, this.strSearchQuery, LDAPSortProperty, strSortProperty);
                }

                dgUserList.DataSource = dataSourceUsers;
                dgUserList.DataBind();

                // The pager is shown only when there is more than one page.
                dgUserList.PagerStyle.Visible = dgUserList.PageCount > 1;
                // Counts rows through the table's default view, so any row filter on that view is
                // reflected in the total.
                lblTotalValue.Text = dataSourceUsers.DefaultView.Count.ToString();
            }
            catch (Exception ex)
            {
                WPException = "FillUserList error - " + ex.Message;
            }
        }

        private void dgUserList_ItemDataBound(object sender, DataGridItemEventArgs e)
        {
            // Only data rows are formatted. Header, footer and pager rows pass through.
            if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem)
            {
                string strAccount = Convert.ToString(DataBinder.Eval(e.Item.DataItem, "UserAccount"));
                // i is the index of the first property cell: 1 after the hidden account column, 2
                // when a photo column follows it. The presence branch adds one more.
                int i = _isShowPhoto ? 2 : 1;

                if (_isShowPhoto)
                {
                    // The photo column is always cell 1, right after the account column.
                    e.Item.Cells[1].Text = FieldTypeHelper.FormatImageField(strAccount, _imageFormatUrl, _imageListWidth);
                }

                if (_isShowPresence)
                {
                    i++;
                    string strPresence = Convert.ToString(DataBinder.Eval(e.Item.DataItem, "UserPresence"));
                    // UserPresence holds two parts separated by ';': a SIP source first and the
                    // SMTP address second. Index 1 needs at least one ';' in the value.
                    string[] arrPresence = strPresence.Split(';');

                    string sipAddress = UsersADBrowserHelper.GetSipAddressFromString(arrPresence[0].Trim());
                    string smtpAddress = arrPresence[1].Trim();
                    string strAddress = "";
                    string strAddressType = "";
                    // A SIP address takes precedence, the SMTP address is the fallback, and with
                    // neither the address stays "".
                    if (sipAddress != "")
                    {
                        strAddress = sipAddress;
                        strAddressType = "sip";
                    }
                    else if (smtpAddress != "")
                    {
                        strAddress = smtpAddress;
                        strAddressType = "smtp";
                    }
                    
                    // After the increment, i - 1 is the presence cell. With photo on it is cell 2
                    // and properties start at 3.
                    e.Item.Cells[i - 1].HorizontalAlign = HorizontalAlign.Center;
                    e.Item.Cells[i - 1].Text = FieldTypeHelper.FormatPresenceField(strAddress, strAddressType);
                }

                // Locates the link property case-insensitively. Its cell is the position in the
                // property list plus the offset i, so "sn" first with presence only gives cell 2.
                int propIndex = Array.IndexOf(_arrPropsInLower, LDAPLinkProperty.ToLower());
                if (propIndex != -1)
                {
                    // The value is read with the configured name as typed, so the data column must
                    // answer to that name.
                    string strLinkValue = Convert.ToString(DataBinder.Eval(e.Item.DataItem, LDAPLinkProperty));
                    e.Item.Cells[propIndex + i].Text = FieldTypeHelper.FormatLinkField(strLinkValue, strAccount, ExternalPageUrl, _linkMode);
                }

                // This runs after the link step. If the link property is mail, the email
                // formatting replaces the link in that cell.
                propIndex = Array.IndexOf(_arrPropsInLower, "mail");
                if (propIndex != -1)
                {
                    string strMail = Convert.ToString(DataBinder.Eval(e.Item.DataItem, "mail"));
                    e.Item.Cells[propIndex + i].Text = FieldTypeHelper.FormatEmailField(strMail);
                }

                propIndex = Array.IndexOf(_arrPropsInLower, "manager");
                if (propIndex != -1)
                {
                    string strManager = Convert.ToString(DataBinder.Eval(e.Item.DataItem, "manager"));
                    e.Item.Cells[propIndex + i].Text = FieldTypeHelper.FormatManagerField(strManager);
                }
            }
        }

        private void dgUserList_PageIndexChanged(object source, System.Web.UI.WebControls.DataGridPageChangedEventArgs e)
        {
            // Paging needs the data bound again, since the data source is not kept across
            // postbacks.
            dgUserList.CurrentPageIndex = e.NewPageIndex;

            FillUserList();
        }

        private void dgUserList_ItemCreated(object sender, DataGridItemEventArgs e)
        {
            // Header sort links and pager links are both DataGridLinkButton instances inside
            // cells.
            if ((e.Item.ItemType == ListItemType.Pager) || (e.Item.ItemType == ListItemType.Header))
            {
                foreach (Control c in e.Item.Controls)
                {
                    foreach (Control ctr in c.Controls)
                    {
                        // Matching on the full type name picks only the grid's own link buttons.
                        if (ctr.GetType().ToString() == "System.Web.UI.WebControls.DataGridLinkButton")
                        {
                            ((LinkButton)ctr).OnClientClick = "_spFormOnSubmitCalled = false;";
                        }
                    }
                }
            }
        }

        private void dgUserList_SortCommand(object source, DataGridSortCommandEventArgs e)
        {
            // Stored in view state so later refills of the list during paging keep this order.
            this.ViewState["sortUserList"] = e.SortExpression;
            // Updates the header arrows and flips the column's expression so the next click on it
            // sends the reverse order.
            ShowHeaderSort(e.SortExpression);

            FillUserList();
        }

        /// <summary>
        /// Strips the arrow images from every header, then marks the clicked column. The first
        /// click on "sn" sends "sn", so the column becomes "sn desc" with sort.gif. The next click
        /// sends "sn desc", which restores "sn" with rsort.gif.
        /// </summary>
        private void ShowHeaderSort(string SortExp)
        {
            foreach (DataGridColumn column in dgUserList.Columns)
            {
                column.HeaderText = column.HeaderText.Replace("<img src=\"/_layouts/images/sort.gif\" border=0>", "");
                column.HeaderText = column.HeaderText.Replace("<img src=\"/_layouts/images/rsort.gif\" border=0>", "");

                if (column.SortExpression == SortExp)
                {
                    if (SortExp.IndexOf(" desc") != -1)
                    {
                        column.SortExpression = column.SortExpression.Replace(" desc", "");
                        column.HeaderText += "<img src=\"/_layouts/images/rsort.gif\" border=0>";
                    }
                    else
                    {
                        column.SortExpression += " desc";
                        column.HeaderText += "<img src=\"/_layouts/images/sort.gif\" border=0>";
                    }
                }
            }
        }

        private void chSubTree_CheckedChanged(object sender, EventArgs e)
        {
            // Including or excluding sub-units changes the row count, so paging restarts at the
            // first page.
            dgUserList.CurrentPageIndex = 0;
            FillUserList();
        }

        private void btnSearch_Click(object sender, ImageClickEventArgs e)
        {
            string strSearch = txtSearch.Text.Trim();
            // Redirects with only "q", so the "path" parameter is dropped. An empty box gives
            // "?q=", which OnLoad treats as no search.
            this.Context.Response.Redirect(this.Context.Request.ServerVariables["SCRIPT_NAME"] + "?q=" + this.Context.Server.UrlEncode(strSearch));
        }

        private void btnExport_Click(object sender, EventArgs e)
        {
            try
            {
                // Refilling sets dgUserList.DataSource for this request, including any search and
                // sort, before the grid is copied.
                this.FillUserList();
                // Discards any page output buffered so far, so the file holds only the table.
                HttpContext.Current.Response.Clear();
                HttpContext.Current.Response.AddHeader("content-disposition", "attachment; filename=Export.xls");
                HttpContext.Current.Response.ContentType = "application/ms-excel";
                HttpContext.Current.Response.Charset = "utf-8";
                // The meta tag tells the spreadsheet application to read the HTML as UTF-8.
                HttpContext.Current.Response.Write("<META HTTP-EQUIV=\"Content-Type\" content=\"text/html; charset=utf-8\">");

                StringBuilder strBld = new StringBuilder();
                using (DataGrid dgExport = new DataGrid())
                {
                    dgExport.ID = "dgExport";
                    dgExport.AutoGenerateColumns = false;
                    // The same row handler as the screen grid, so the export gets the same cell
                    // formatting.
                    dgExport.ItemDataBound += new DataGridItemEventHandler(this.dgUserList_ItemDataBound);

                    // The export grid gets the same columns in the same order, which
                    // startCellIndex depends on.
                    InitUserListGrid(dgExport);			
                    // No paging is enabled on this grid, so every row of the data source is
                    // written, not just the current page.
                    dgExport.DataSource = dgUserList.DataSource; 
                    dgExport.DataBind();

                    strBld.Append("<table border=\"1\">");

                    // Skips the account column and, when enabled, the photo and presence columns.
                    // With both enabled, output starts at cell 3.
                    int startCellIndex = 1 + (_isShowPhoto ? 1 : 0);
                    if (_isShowPresence)
                    {
                        startCellIndex++;
                    }

                    strBld.Append("<tr>");
                    int iCell = 0;
                    foreach (DataGridColumn column in dgExport.Columns)
                    {
                        if (iCell >= startCellIndex)
                        {
                            strBld.Append("<th>" + column.HeaderText + "</th>");
                        }
                        iCell++;
                    }
                    strBld.Append("</tr>");
                    foreach (DataGridItem item in dgExport.Items)
                    {
                        if (item.ItemType == ListItemType.Item || item.ItemType == ListItemType.AlternatingItem)
                        {
                            strBld.Append("<tr>");
                            int i = 0;
                            foreach (TableCell cell in item.Cells)
                            {
                                if (i >= startCellIndex)
                                {
                                    strBld.Append("<td>");
                                    strBld.Append("\u00A0");
                                    // The non-greedy pattern removes each tag but keeps the text,
                                    // so "<a href='x'>Smith</a>" becomes "Smith".
                                    strBld.Append(System.Text.RegularExpressions.Regex.Replace(cell.Text, "<.*?>", string.Empty));
                                    strBld.Append("\u00A0");
                                    strBld.Append("</td>");
                                }
                                i++;
                            }
                            strBld.Append("</tr>");
                        }
                    }
                    strBld.Append("</table>");
                }

                HttpContext.Current.Response.Write(strBld.ToString());
                // Ending the response stops the rest of the page from rendering into the download.
                // The first catch below swallows the abort exception that Response.End raises.
                HttpContext.Current.Response.End();
            }
            catch (System.Threading.ThreadAbortException) { }
            catch (Exception ex)
            {
                // The download is called off, so the page and its error block render instead.
                HttpContext.Current.Response.ClearHeaders();
                // Drops the partial download before the error message is set.
                HttpContext.Current.Response.ClearContent();
                WPException = "btnExport_Click error - " + ex.Message;
            }
        }
        #endregion

        #region Private Methods
        private void WebPartManager_DisplayModeChanged(object sender, WebPartDisplayModeEventArgs e)
        {
            // A fresh GET without query parameters rebuilds the tree, columns and list from the
            // saved settings.
            if (e.OldDisplayMode.Name == "Edit")
            {
                this.Context.Response.Redirect(this.Context.Request.ServerVariables["SCRIPT_NAME"]);
            }
        }

        private void CheckViewMode()
        {
            // Both modes set visibility explicitly, so switching modes needs no reset elsewhere.
            if (_viewMode == eViewMode.Full)
            {
                phSplitterCode.Visible = true;
                tvOU.Visible = true;
                chSubTree.Visible = true;
            }

            if (_viewMode == eViewMode.UserList)
            {
                phSplitterCode.Visible = false;
                tvOU.Visible = false;
                chSubTree.Visible = false;

                //re-styling for splitter
                if (!Page.ClientScript.IsStartupScriptRegistered("UsersADBrowser_HideOUPanel"))
                {
                    // Each element is checked before use, so the script does nothing when the
                    // splitter markup is absent. It hides the left pane and lets the container
                    // scroll.
                    string strJavascript = @"if (document.getElementById('spltContainer')) {
document.getElementById('spltContainer').style.overflow = 'auto';}
if (document.getElementById('LeftPane')) {
document.getElementById('LeftPane').style.visibility = 'hidden';
document.getElementById('LeftPane').style.display = 'none';}";
                    // The key registers the script once per page, even when several handlers call
                    // this method.
                    Page.ClientScript.RegisterStartupScript(this.GetType(), "UsersADBrowser_HideOUPanel", "<script type=\"text/javascript\">" + strJavascript + "</script>");
                }
            }
        }

        #endregion
    }
}
