/*
 * Checks the helpers in two groups. DirectoryTests call UsersADBrowserHelper against a running
 * directory, and their expected values assume that directory's entries under DC=localhost.
 * RuleTests feed fixed strings and an in-memory DataTable to the path, link, manager and search
 * rules, which need no server.
 */
using System.Data;
using System.Linq;
using System.Text;
using UsersADBrowser.Helpers;
using UsersADBrowser.WebParts;
using Xunit;

namespace UsersADBrowser.Tests
{
    // Through UsersADBrowserHelper against the directory stand-in that the README's test command starts.
    public class DirectoryTests
    {
        private const string Root = "LDAP://DC=localhost";
        private static readonly string[] Exclude = { "domain controllers", "trash" };
        /// <summary>
        /// Matches users with a surname that are both person and user objects; the negated last
        /// clause is what keeps disabled accounts out of the counts below.
        /// </summary>
        private const string Filter = "(&(objectCategory=Person)(objectClass=User)(sn=*)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))";

        [Fact]
        public void StartPathIsTheRootDsesDefaultNamingContext()
        {
            Assert.Equal("LDAP://DC=localhost", UsersADBrowserHelper.GetDefaultNamingContext());
        }

        [Fact]
        public void OUTreeNestsOUsAndLeavesExcludedOnesOut()
        {
            // The expected XML has one item per OU, each nested inside its parent, and none for
            // the names in Exclude.
            string xml = UsersADBrowserHelper.GetOUTreeDataFromAD(Root, Exclude, new StringBuilder());
            Assert.Equal("<item title=\"Head Office\"><item title=\"IT\"></item><item title=\"Sales\"></item></item>", xml);
        }

        [Fact]
        public void UsersOneLevelDownOrWithTheSubtreeSortedAndWithoutDisabledAccounts()
        {
            string[] props = { "sn", "mail" };
            // Only the fifth argument differs between the two calls: false keeps the search to the
            // OU's own level (one user under IT), and true takes the whole subtree (13 under Head
            // Office).
            DataTable one = UsersADBrowserHelper.GetUsersListFromAD("LDAP://OU=IT,OU=Head Office,DC=localhost", Filter, "sn", props, false, false, false, Exclude);
            Assert.Equal(1, one.Rows.Count);
            // The row holds the account first, then one column per requested property in order, so
            // the mail address appears twice.
            Assert.Equal(new object[] { "bjones@localhost", "Jones", "bjones@localhost" }, one.Rows[0].ItemArray);

            DataTable all = UsersADBrowserHelper.GetUsersListFromAD("LDAP://OU=Head Office,DC=localhost", Filter, "sn", props, true, false, false, Exclude);
            Assert.Equal(13, all.Rows.Count);
            // Rows come sorted by sn, from Adams first to Smith at index 12.
            Assert.Equal("Adams", all.Rows[0]["sn"]);
            Assert.Equal("Smith", all.Rows[12]["sn"]);
        }

        [Fact]
        public void UserDetailsByLoginAtDomain()
        {
            // Two requested properties give four columns here: an empty first column, the two
            // values, and a last column joining two addresses with ';'.
            DataTable user = UsersADBrowserHelper.GetUserFromAD("bjones@localhost", new[] { "givenName", "manager" }, true, true);
            Assert.Equal(new object[] { "", "Bob", "CN=Anna Smith,OU=Head Office,DC=localhost", "bob.jones@localhost;bjones@localhost" }, user.Rows[0].ItemArray);
        }

        [Fact]
        public void FormatLdapEntryResolvesAPathWithoutDC()
        {
            // The lowercase path comes back in the directory's own casing.
            Assert.Equal("LDAP://OU=IT,OU=Head Office,DC=localhost", UsersADBrowserHelper.FormatLdapEntry("LDAP://ou=it,ou=head office,dc=localhost"));
        }
    }

    public class RuleTests
    {
        [Fact]
        public void LdapPathFromTheTreesPathIsReversedAndEscaped()
        {
            // The tree path is split on the given separator and its parts are reversed into OU=
            // components ahead of the root's DN, so Head Office/IT becomes OU=IT,OU=Head Office.
            Assert.Equal("LDAP://OU=IT,OU=Head Office,DC=x", UsersADBrowserHelper.GetLdapPathFromRequest("Head Office/IT", "LDAP://DC=x", '/'));
            // With '|' as the separator the slash belongs to the name, and a backslash is put
            // before each backslash, comma, plus, equals, hash and slash.
            Assert.Equal(@"LDAP://OU=R\\D\, \+\=\#\/x,DC=x", UsersADBrowserHelper.GetLdapPathFromRequest(@"R\D, +=#/x", "LDAP://DC=x", '|'));
            Assert.Equal("LDAP://DC=x", UsersADBrowserHelper.GetLdapPathFromRequest("", "LDAP://DC=x", '/'));
        }

        [Fact]
        public void LinkFieldFollowsTheLinkMode()
        {
            // The account is URL-encoded, with '@' as %40. DialogWindow calls a script, Page links
            // to the layouts page and ExternalPage to the given URL, the last two in a new window.
            Assert.Equal("<a href=\"javascript:UserClick('accountname=a%40b.c');\">A</a>", FieldTypeHelper.FormatLinkField("A", "a@b.c", "", eUserLinkMode.DialogWindow));
            Assert.Equal("<a href=\"/_layouts/UsersADBrowser/UserInfo.aspx?accountname=a%40b.c\" target=\"_blank\">A</a>", FieldTypeHelper.FormatLinkField("A", "a@b.c", "", eUserLinkMode.Page));
            Assert.Equal("<a href=\"http://x/p?accountname=a%40b.c\" target=\"_blank\">A</a>", FieldTypeHelper.FormatLinkField("A", "a@b.c", "http://x/p", eUserLinkMode.ExternalPage));
        }

        [Fact]
        public void ManagerFieldIsTheManagersCN()
        {
            // Gives the value of the leading CN, or an empty string when there is none.
            Assert.Equal("Anna Smith", FieldTypeHelper.FormatManagerField("CN=Anna Smith,OU=Head Office,DC=localhost"));
            Assert.Equal("", FieldTypeHelper.FormatManagerField("OU=Head Office"));
        }

        [Fact]
        public void SearchMatchesAnyColumnButTheAccountTakesWildcardsLiterallyAndSorts()
        {
            DataTable users = new DataTable();
            users.Columns.Add("UserAccount");
            users.Columns.Add("sn");
            users.Columns.Add("title");
            users.Rows.Add("ann@x", "Adams", "50% [lead]");
            users.Rows.Add("bob@x", "Baker", "Agent");
            users.Rows.Add("cat@x", "Clark", "Agent*");

            string[] Names(DataTable t) => t.DefaultView.Cast<DataRowView>().Select(r => (string)r["sn"]).ToArray();
            // Matching ignores case: 'agent' finds both titles that contain it, and 'x', though in
            // every UserAccount, finds nothing.
            Assert.Equal(new[] { "Baker", "Clark" }, Names(UsersADBrowserHelper.SearchUsersList(users, "agent", "sn", "")));
            Assert.Empty(Names(UsersADBrowserHelper.SearchUsersList(users, "x", "sn", "")));
            // '% [' and 't*' are matched as plain text, so only Adams' title holds the first and
            // only Clark's the second.
            Assert.Equal(new[] { "Adams" }, Names(UsersADBrowserHelper.SearchUsersList(users, "% [", "sn", "")));
            Assert.Equal(new[] { "Clark" }, Names(UsersADBrowserHelper.SearchUsersList(users, "t*", "sn", "")));
            // An empty query keeps every row, and the sort string orders the view, here by surname
            // descending.
            Assert.Equal(new[] { "Clark", "Baker", "Adams" }, Names(UsersADBrowserHelper.SearchUsersList(users, "", "sn", "sn desc")));
        }
    }
}
