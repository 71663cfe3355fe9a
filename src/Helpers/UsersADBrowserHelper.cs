/*
 * Reads Active Directory while impersonating the process identity through
 * HostingEnvironment.Impersonate, returning OU trees as nested item markup and user lists or
 * single users as DataTables of HTML-encoded strings, plus LDAP path, filter and LIKE escaping.
 * Users are identified across calls as sAMAccountName@dns-domain: GetUsersListFromAD builds that
 * form from the domain's distinguishedName, and GetUserFromAD splits it again to pick the domain
 * to search. Multi-valued attributes are joined with CRLF by GetADProperty and then given <br />
 * tags, so cell values are ready for unencoded HTML output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Web.Hosting;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;

namespace UsersADBrowser.Helpers
{
    /// <summary>
    /// Summary description for UsersADBrowserHelper.
    /// </summary>
    public static class UsersADBrowserHelper
    {

        #region OUTree methods

        /// <summary>
        /// Gets the OU tree data from AD.
        /// </summary>
        /// <param name="strLdapPath">The LDAP path.</param>
        /// <param name="arrExcludeNames">The arr exclude names.</param>
        /// <param name="sbOUs">The sb OU's.</param>
        /// <returns></returns>
        public static string GetOUTreeDataFromAD(string strLdapPath, string[] arrExcludeNames,
            StringBuilder sbOUs)
        {

            // Each recursion level opens its own impersonation scope, entry and searcher, and
            // searches only direct child OUs, sorted by name.
            using (HostingEnvironment.Impersonate())
            using (DirectoryEntry de = new DirectoryEntry(strLdapPath))
            using (DirectorySearcher ds = new DirectorySearcher(de))
            {
                ds.Filter = "(objectCategory=organizationalUnit)";
                ds.PageSize = 500;
                ds.Sort = new SortOption("name", System.DirectoryServices.SortDirection.Ascending);
                ds.PropertiesToLoad.Add("name");
                ds.SearchScope = SearchScope.OneLevel;
                using (SearchResultCollection results = ds.FindAll())
                foreach (SearchResult sr in results)
                {
                    string strPropVal = GetADProperty("name", sr);
                    // Exclusion compares the lower-cased OU name, so exclude names must be lower
                    // case to match; a null array excludes nothing.
                    if (arrExcludeNames == null || Array.IndexOf(arrExcludeNames, strPropVal.ToLower()) == -1)
                    {
                        sbOUs.Append("<item title=\"");
                        sbOUs.Append(HttpUtility.HtmlEncode(strPropVal) + "\">");
                        // Children are appended before this item closes, e.g. Sales containing
                        // East yields <item title="Sales"><item title="East"></item></item>.
                        GetOUTreeDataFromAD(sr.Path, arrExcludeNames, sbOUs);
                        sbOUs.Append("</item>");
                    }
                }
            }
            // Every level returns the whole shared builder; only the outermost call's result is
            // the complete fragment.
            return sbOUs.ToString();

        }

        /// <summary>
        /// Gets the default naming context.
        /// </summary>
        /// <returns></returns>
        public static string GetDefaultNamingContext()
        {
            string strReturn = "";
            using (HostingEnvironment.Impersonate())
            {
                using (DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE"))
                {
                    strReturn = "LDAP://" + rootDSE.Properties["defaultNamingContext"].Value.ToString();
                }
            }
            return strReturn;
        }

        #endregion

        /// <summary>
        /// Gets the LDAP path from request.
        /// </summary>
        /// <param name="paramPath">The param path.</param>
        /// <param name="entryPath">The entry path.</param>
        /// <param name="sepPath">The sep path.</param>
        /// <returns></returns>
        public static string GetLdapPathFromRequest(string paramPath, string entryPath, char sepPath)
        {

            // An empty parameter means the entry path itself is used.
            if (paramPath == "")
                return entryPath;

            string strReturn = "";

            if (paramPath.IndexOf(sepPath) != -1) //OU Tree
            {
                string[] arrPath = paramPath.Split(sepPath);
                Array.Reverse(arrPath);

                for (int i = 0; i < arrPath.Length; i++)
                    arrPath[i] = EscapeLdapPath(arrPath[i]);

                strReturn = "OU=" + string.Join(",OU=", arrPath) + ",";
            }
            else //OU group
            {
                strReturn = "OU=" + EscapeLdapPath(paramPath) + ",";
            }
            // The OU prefix is spliced in right after "://", ahead of the entry's existing DN.
            strReturn = entryPath.Substring(0, entryPath.IndexOf("://") + 3) + strReturn + entryPath.Substring(entryPath.IndexOf("://") + 3);

            return strReturn;

        }

        /// <summary>
        /// Gets the users list from AD.
        /// </summary>
        /// <param name="ldapPath">The ldap path.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="sortProp">The sort prop.</param>
        /// <param name="arrProps">The arr props.</param>
        /// <param name="isSubTree">if set to <c>true</c> [is sub tree].</param>
        /// <param name="isShowPhoto">if set to <c>true</c> [is show photo].</param>
        /// <param name="isShowPresence">if set to <c>true</c> [is show presence].</param>
        /// <param name="arrExcludeNames">The arr exclude names.</param>
        /// <returns></returns>
        public static System.Data.DataTable GetUsersListFromAD(string ldapPath, string filter, string sortProp, string[] arrProps, bool isSubTree, bool isShowPhoto, bool isShowPresence, string[] arrExcludeNames)
        {

            // Columns run UserAccount, then UserPhoto and UserPresence when enabled, then one per
            // attribute; the values array below must follow this order.
            System.Data.DataTable table = new DataTable("UsersList");

            using (HostingEnvironment.Impersonate())
            using (DirectoryEntry entry = new DirectoryEntry(ldapPath))
            using (DirectorySearcher searcher = new DirectorySearcher(entry))
            {
                //get distinguishedName 
                string domainDistinguishedName = entry.Properties["distinguishedName"][0].ToString();

                searcher.Filter = filter;
                // PageSize turns on paged retrieval, so result sets larger than one server page
                // are still returned in full.
                searcher.PageSize = 500;
                searcher.Sort = new SortOption(sortProp, System.DirectoryServices.SortDirection.Ascending);
                searcher.SearchScope = isSubTree ? System.DirectoryServices.SearchScope.Subtree : SearchScope.OneLevel;

                table.Columns.Add("UserAccount", System.Type.GetType("System.String"));
                if (isShowPhoto)
                    table.Columns.Add("UserPhoto", System.Type.GetType("System.String"));
                if (isShowPresence)
                    table.Columns.Add("UserPresence", System.Type.GetType("System.String"));


                for (int i = 0; i < arrProps.Length; i++)
                {
                    table.Columns.Add(arrProps[i], System.Type.GetType("System.String"));
                    searcher.PropertiesToLoad.Add(arrProps[i]);
                }
                //default properties
                searcher.PropertiesToLoad.Add("userPrincipalName");
                searcher.PropertiesToLoad.Add("distinguishedName");
                searcher.PropertiesToLoad.Add("sAMAccountName");
                searcher.PropertiesToLoad.Add("msRTCSIP-PrimaryUserAddress");
                searcher.PropertiesToLoad.Add("mail");

                // E.g. "DC=corp,DC=example,DC=com" becomes "corp.example.com", the suffix of each
                // UserAccount value.
                string strDefaultFQDN = GetFqdnFromEntry(domainDistinguishedName);

                using (SearchResultCollection results = searcher.FindAll())
                foreach (SearchResult result in results)
                {
                    string strDistinguishedName = GetADProperty("distinguishedName", result);
                    List<string> lOUs = GetOUsFromDistName(strDistinguishedName);
                    // Users inside any excluded OU at any depth are skipped; arrExcludeNames must
                    // not be null here, since Enumerable.Intersect rejects a null sequence.
                    IEnumerable<string> intersect = lOUs.ToArray().Intersect(arrExcludeNames);

                    if (intersect == null || intersect.Count() <= 0)
                    {

                        // With photo and presence on, slot 0 is account, 1 photo, 2 presence and
                        // attributes start at 3; with presence only, presence is 1 and attributes
                        // start at 2.
                        int defColumns = isShowPhoto ? 2 : 1;
                        if (isShowPresence)
                            defColumns++;

                        object[] values = new object[arrProps.Length + defColumns];

                        string strAccountName = GetADProperty("sAMAccountName", result);
                        string strSipAddress = GetADProperty("msRTCSIP-PrimaryUserAddress", result);
                        string strEmail = GetADProperty("mail", result);

                        // This account@fqdn form is what GetUserFromAD and the photo template
                        // later split at '@'.
                        values[0] = strAccountName + "@" + strDefaultFQDN;

                        if (isShowPhoto)
                            values[1] = "";
                        // Unlike GetUserFromAD, the SIP address is kept here with any "sip:"
                        // prefix.
                        if (isShowPresence)
                            values[defColumns - 1] = strSipAddress + ";" + strEmail;



                        for (int i = 0; i < arrProps.Length; i++)
                        {
                            // Encoding before nl2br keeps the added <br /> tags as real markup.
                            values[i + defColumns] = nl2br(HttpUtility.HtmlEncode(GetADProperty(arrProps[i], result)));
                        }
                        table.Rows.Add(values);
                    }
                }
            }

            return table;
        }

        /// <summary>
        /// Searches the users list.
        /// </summary>
        /// <param name="dtUsersList">The dt users list.</param>
        /// <param name="strSearchQuery">The search query.</param>
        /// <param name="sortProp">The sort prop.</param>
        /// <param name="sortDir">The sort dir.</param>
        /// <returns></returns>
        public static DataTable SearchUsersList(DataTable dtUsersList, string strSearchQuery, string sortProp, string sortDir)
        {
            // Clone copies only the schema, so rows are imported one by one and the caller's table
            // stays untouched.
            DataTable dtSearch = dtUsersList.Clone();
            foreach (DataRow row in dtUsersList.Rows)
                dtSearch.ImportRow(row);

            List<string> strExp = new List<string>();

            int i = 1;
            foreach (DataColumn col in dtSearch.Columns)
            {
                // UserAccount, the first column, is not searched. The query is HTML-encoded to
                // match stored values, quotes are doubled and wildcards bracketed, e.g. "50%"
                // gives "col LIKE '%50[%]%'".
                if (i > 1)
                    strExp.Add(col.ColumnName + @" LIKE '%" + EscapeLikeValue(HttpUtility.HtmlEncode(strSearchQuery).Replace("'", "''")) + "%'");
                i++;
            }

            // OR keeps a row matching in any searched column; an empty query sets no filter. The
            // filter acts only on DefaultView.
            if (strSearchQuery != "")
                dtSearch.DefaultView.RowFilter = string.Join(" OR ", strExp.ToArray());

            try
            {
                // A non-empty sortDir is used as the whole sort expression, otherwise sortProp; an
                // invalid expression is ignored.
                dtSearch.DefaultView.Sort = sortDir != "" ? sortDir : sortProp;
            }
            catch
            {
            }

            return dtSearch;
        }

        /// <summary>
        /// Values2s the lower.
        /// </summary>
        /// <param name="arrData">The arr data.</param>
        /// <returns></returns>
        public static string[] Values2Lower(string[] arrData)
        {
            // Changes the passed array in place and returns that same array.
            for (int i = 0; i < arrData.Length; i++)
            {
                arrData[i] = arrData[i].Trim().ToLower();
            }
            return arrData;
        }


        /// <summary>
        /// Gets the user from AD.
        /// </summary>
        /// <param name="accountName">Name of the account.</param>
        /// <param name="arrProps">The arr props.</param>
        /// <param name="isShowPhoto">if set to <c>true</c> [is show photo].</param>
        /// <param name="isShowPresence">if set to <c>true</c> [is show presence].</param>
        /// <returns></returns>
        public static System.Data.DataTable GetUserFromAD(string accountName, string[] arrProps, bool isShowPhoto, bool isShowPresence)
        {

            System.Data.DataTable tableUser = new DataTable("UserInfo");

            using (HostingEnvironment.Impersonate())
            {
                // The domain part picks the LDAP server path and the login part is filter-escaped;
                // a value without '@' throws IndexOutOfRangeException.
                string[] arrUserFQDN = accountName.Split('@');

                DirectoryEntry entry = new DirectoryEntry("LDAP://" + arrUserFQDN[1]);
                DirectorySearcher searcher = new DirectorySearcher(entry);
                searcher.Filter = "sAMAccountName=" + EscapeLdapFilter(arrUserFQDN[0]);
                searcher.SearchScope = System.DirectoryServices.SearchScope.Subtree;

                // Column order differs from GetUsersListFromAD: UserPhoto first, then attributes,
                // then UserPresence last.
                if (isShowPhoto)
                    tableUser.Columns.Add("UserPhoto", System.Type.GetType("System.String"));

                for (int i = 0; i < arrProps.Length; i++)
                {
                    tableUser.Columns.Add(arrProps[i], System.Type.GetType("System.String"));
                    searcher.PropertiesToLoad.Add(arrProps[i]);
                }

                if (isShowPresence)
                {
                    tableUser.Columns.Add("UserPresence", System.Type.GetType("System.String"));
                    searcher.PropertiesToLoad.Add("msRTCSIP-PrimaryUserAddress");
                    searcher.PropertiesToLoad.Add("mail");
                }


                // No match leaves a table with columns but no rows, which callers treat as user
                // not found.
                SearchResult result = searcher.FindOne();
                if (result != null)
                {


                    // Attributes start at imgColumns and presence takes the last slot; photo on
                    // with two attributes gives photo, attribute, attribute, presence.
                    int imgColumns = isShowPhoto ? 1 : 0;
                    int presColumns = isShowPresence ? 1 : 0;

                    object[] values = new object[arrProps.Length + imgColumns + presColumns];

                    if (isShowPhoto)
                        values[0] = "";

                    for (int i = 0; i < arrProps.Length; i++)
                    {
                        values[i + imgColumns] = nl2br(HttpUtility.HtmlEncode(GetADProperty(arrProps[i], result)));
                    }
                    // Stored as "sip;mail" without the sip: prefix, the format UserInfoControl
                    // splits at ';'.
                    if (isShowPresence)
                        values[values.Length - 1] = GetSipAddressFromString(GetADProperty("msRTCSIP-PrimaryUserAddress", result)) + ";" +
                            GetADProperty("mail", result);

                    tableUser.Rows.Add(values);
                }

                // The entry is closed here because it is not held in a using block.
                entry.Close();
                entry.Dispose();
            }
            return tableUser;
        }

        public static string GetMD5(string val)
        {
            // Returns the digest as a hex string, used as a fixed-length cache key.
            return System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(val,
              "md5");
        }

        public static string FormatLdapEntry(string entryPath)
        {
            string strReturn = "";
            try
            {
                using (HostingEnvironment.Impersonate())
                {
                    using (DirectoryEntry entry = new DirectoryEntry(entryPath))
                    {
                        strReturn = "LDAP://" + entry.Properties["distinguishedName"][0].ToString();
                    }
                }
            }
            catch
            {
                strReturn = entryPath;
            }
            return strReturn;
        }

        /// <summary>
        /// Gets the FQDN from entry.
        /// </summary>
        /// <param name="entryPath">The entry path.</param>
        /// <returns></returns>
        public static string GetFqdnFromEntry(string entryPath)
        {
            // Takes the text after the first "DC=" and turns each ",DC=" into a dot, ignoring
            // case; "OU=X,DC=corp,DC=com" gives "corp.com".
            return entryPath.ToUpper().Substring(entryPath.ToUpper().IndexOf("DC=") + 3).Replace(",DC=", ".").ToLower();
        }


        /// <summary>
        /// Gets the sip address from string.
        /// </summary>
        /// <param name="val">The val.</param>
        /// <returns></returns>
        public static string GetSipAddressFromString(string val)
        {
            return val.ToLower().StartsWith("sip:") ? val.Substring(4) : val;
        }

        /// <summary>
        /// Nl2brs the specified val.
        /// </summary>
        /// <param name="val">The val.</param>
        /// <returns></returns>
        private static String nl2br(String val)
        {
            // Keeps each CRLF and appends a <br /> tag after it, so line breaks render in HTML.
            return val.Replace("\r\n", "\r\n<br />");
        }


        /// <summary>
        /// Gets the AD attribute.
        /// </summary>
        /// <param name="property">The property.</param>
        /// <param name="res">The res.</param>
        /// <returns></returns>
        private static string GetADProperty(string property, SearchResult res)
        {
            // Missing or empty attributes give an empty string; multiple values are joined with
            // CRLF.
            if (res.Properties.Contains(property))
            {
                ResultPropertyValueCollection coll = res.Properties[property];

                if (coll.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < coll.Count; i++)
                    {
                        if (i > 0)
                            sb.Append("\r\n");
                        sb.Append(coll[i].ToString());
                    }
                    return sb.ToString();
                }

            }
            return "";
        }

        /// <summary>
        /// Gets the OUs from dist name.
        /// </summary>
        /// <param name="strDistName">Name of the string dist.</param>
        /// <returns></returns>
        private static List<string> GetOUsFromDistName(string strDistName)
        {
            List<string> lOUs = new List<string>();
            // Splits on every comma and matches the "OU=" prefix case-sensitively; names come back
            // lower case for comparison with exclude lists.
            string[] arrDist = strDistName.Split(',');
            for (int i = 0; i < arrDist.Length; i++)
            {
                if (arrDist[i].Trim().StartsWith("OU="))
                {
                    lOUs.Add(arrDist[i].Trim().Replace("OU=", "").ToLower());
                }
            }
            return lOUs;
        }


        /// <summary>
        /// Escapes the LDAP path.
        /// </summary>
        /// <param name="val">The val.</param>
        /// <returns></returns>
        private static string EscapeLdapPath(string val)
        {
            // Backslash-escapes characters that are special in DN components, e.g. "R&D, West"
            // becomes "R&D\, West".
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < val.Length; i++)
            {
                char c = val[i];
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case ',': sb.Append("\\,"); break;
                    case '#': sb.Append("\\#"); break;
                    case '+': sb.Append("\\+"); break;
                    case '<': sb.Append("\\<"); break;
                    case '>': sb.Append("\\>"); break;
                    case ';': sb.Append("\\;"); break;
                    case '"': sb.Append("\\\""); break;
                    case '/': sb.Append("\\/"); break;
                    case '=': sb.Append("\\="); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string EscapeLdapFilter( string val )
        {
            /* see RFC 4515 */
            StringBuilder sb = new StringBuilder();
            // Each special character becomes a backslash and two hex digits, e.g. "a*b" becomes
            // "a\2ab".
            for (int i = 0; i < val.Length; i++)
            {
                char c = val[i];
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    case '/': sb.Append("\\2f"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Escapes the wildcard characters of a LIKE value in a row filter.
        /// </summary>
        /// <param name="val">The val.</param>
        /// <returns></returns>
        private static string EscapeLikeValue(string val)
        {
            // Bracketing [, ], * and % makes DataColumn expression LIKE match them as literal
            // characters.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < val.Length; i++)
            {
                char c = val[i];
                switch (c)
                {
                    case '[':
                    case ']':
                    case '*':
                    case '%':
                        sb.Append("[").Append(c).Append("]"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

    }
}
