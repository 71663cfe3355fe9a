/*
 * Drives the example site over HTTP as a browser would. Browser fetches pages and replays ASP.NET
 * postbacks: it copies a page's hidden form fields, names the control that raised the event, adds
 * the test's own fields, and reads results back from the returned HTML. BrowserJobs exercise the
 * web part's tree, user list, search, sorting, paging, export, link modes, edit mode and errors,
 * and UserPageJobs the single-user page. Each click or post starts from a page the site returned,
 * whose hidden fields carry the view state that the next request needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace UsersADBrowser.Tests
{
    /// <summary>A browser's requests to the example site that the README's test command starts.</summary>
    internal static class Browser
    {
        /// <summary>
        /// Paths are appended directly, so the base URL must end with '/'.
        /// </summary>
        private static readonly string Url = Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8080/";
        /// <summary>
        /// Redirects are not followed, so tests can read the 302 status and its Location header.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        public static string Get(string path)
        {
            // Result blocks until the page is read, and GetStringAsync throws on a status that is
            // not a success.
            return Client.GetStringAsync(Url + path).Result;
        }

        /// <summary>Posts the page back as a click on the link with that text does, with the form's hidden fields and these.</summary>
        public static HttpResponseMessage Click(string path, string page, string linkText, params string[] fields)
        {
            // Matches the link's href as rendered, HTML-encoded __doPostBack('target',''),
            // followed by exactly that text. When no link matches, the target is an empty string.
            string target = Regex.Match(page, @"__doPostBack\(&#39;([^&]+)&#39;,&#39;&#39;\)"">" + Regex.Escape(linkText) + "<").Groups[1].Value;
            return Post(path, page, target, fields);
        }

        public static HttpResponseMessage Post(string path, string page, string target, params string[] fields)
        {
            // Each hidden input, view state included, is sent back with its value HTML-decoded, as
            // a browser submits it. The pattern expects the attributes in name, id, value order.
            Dictionary<string, string> form = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"")
                .Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            // __EVENTTARGET tells ASP.NET which control raised the postback. Left empty, a
            // button's own posted fields identify it.
            form["__EVENTTARGET"] = target;
            // Fields are name/value pairs, so the array needs an even length.
            for (int i = 0; i < fields.Length; i += 2)
                form[fields[i]] = fields[i + 1];
            return Client.PostAsync(Url + path, new FormUrlEncodedContent(form)).Result;
        }

        public static string Text(this HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        public static string Total(string page)
        {
            // Reads the user count from the element whose id ends in lblTotalValue, or gives an
            // empty string when that is absent.
            return Regex.Match(page, "lblTotalValue\">(\\d+)<").Groups[1].Value;
        }
    }

    public class BrowserJobs
    {
        /// <summary>
        /// The path is Head Office/Sales, with '+' for the space and %2f for the slash.
        /// </summary>
        private const string Sales = "Default.aspx?path=Head+Office%2fSales";

        [Fact]
        public void TreeLeavesExcludedOUsOutAndShowsTheLinkedNodeExpandedAndSelected()
        {
            string page = Browser.Get(Sales);
            Assert.Contains("href=\"/Default.aspx?path=Head+Office%2fIT\"", page);
            Assert.DoesNotContain("Domain Controllers", page);
            // The root's child block is rendered as displayed, so the linked node is open to view,
            // and that node's own link is bold as the selected one.
            Assert.Contains("id=\"Browser_ctl00_tvOU_0\" style=\"display:block;\"", page);
            Assert.Matches("tvOU_0_1_txt\" href=\"/Default.aspx\\?path=Head\\+Office%2fSales\" style=\"[^\"]*font-weight:bold", page);
        }

        [Fact]
        public void UsersOneLevelDownThenWithTheSubtreeWithoutDisabledAccounts()
        {
            string page = Browser.Get("Default.aspx?path=Head+Office");
            Assert.Equal("1", Browser.Total(page));
            // Posts the page back with the subtree checkbox checked and named as the event target.
            // The count rises from 1 to 13 and Gray stays out.
            string subtree = Browser.Post("Default.aspx?path=Head+Office", page, "Browser$ctl00$chSubTree", "Browser$ctl00$chSubTree", "on").Text();
            Assert.Equal("13", Browser.Total(subtree));
            Assert.DoesNotContain("Gray", subtree);
        }

        [Fact]
        public void SearchSendsTheQueryAndListsOnlyMatches()
        {
            // An image button posts its click coordinates as name.x and name.y. The search answers
            // with a redirect that carries the query in q.
            HttpResponseMessage search = Browser.Post("Default.aspx", Browser.Get("Default.aspx"), "",
                "Browser$ctl00$txtSearch", "bak", "Browser$ctl00$btnSearch.x", "1", "Browser$ctl00$btnSearch.y", "1");
            Assert.Equal("/Default.aspx?q=bak", search.Headers.Location.OriginalString);
            // Searching within Sales for 'bak' keeps only Baker.
            string page = Browser.Get("Default.aspx?q=bak&path=Head+Office%2fSales");
            Assert.Equal("1", Browser.Total(page));
            Assert.Contains(">Baker</a>", page);
        }

        [Fact]
        public void HeaderSortsThenReversesWithTheArrow()
        {
            // A first click on the header sorts ascending and adds the sort.gif arrow to the
            // link's text, so the second click must name the link with that image. That click
            // reverses the order (rsort.gif), putting King before Jackson.
            string up = Browser.Click(Sales, Browser.Get(Sales), "Last name").Text();
            Assert.Contains("Last name<img src=\"/_layouts/images/sort.gif\" border=0>", up);
            string down = Browser.Click(Sales, up, "Last name<img src=\"/_layouts/images/sort.gif\" border=0>").Text();
            Assert.Contains("Last name<img src=\"/_layouts/images/rsort.gif\" border=0>", down);
            Assert.True(down.IndexOf(">King</a>") < down.IndexOf(">Jackson</a>"));
        }

        [Fact]
        public void PagerShowsAndItsSecondPageListsTheRest()
        {
            // The first page of Sales stops before King, and the pager's link '2' shows King and
            // no longer Adams.
            string first = Browser.Get(Sales);
            Assert.DoesNotContain(">King</a>", first);
            string second = Browser.Click(Sales, first, "2").Text();
            Assert.Contains(">King</a>", second);
            Assert.DoesNotContain(">Adams</a>", second);
        }

        [Fact]
        public void ExportAnswersASpreadsheetOfTheListedUsers()
        {
            HttpResponseMessage export = Browser.Click(Sales, Browser.Get(Sales), "Export");
            // Export answers the listed users as an HTML table sent as an .xls attachment, with
            // each cell padded with non-breaking spaces.
            Assert.Equal("attachment; filename=Export.xls", export.Content.Headers.GetValues("content-disposition").Single());
            string table = export.Text();
            Assert.Contains("<th>Last name</th>", table);
            Assert.Contains("<td>\u00A0Adams\u00A0</td>", table);
        }

        [Fact]
        public void LinksPhotosAndPresenceFollowTheSettings()
        {
            Assert.Contains("<a href=\"/_layouts/UsersADBrowser/UserInfo.aspx?accountname=bjones%40localhost\" target=\"_blank\">Jones</a>", Browser.Get("Default.aspx?path=Head+Office%2fIT"));

            string dialog = Browser.Get("test-hosts/Dialog.aspx?path=Head+Office%2fIT");
            Assert.Contains("<a href=\"javascript:UserClick('accountname=bjones%40localhost');\">Jones</a>", dialog);
            Assert.Contains("<img src=\"/photos/localhost/bjones.jpg\"", dialog);
            Assert.Contains("onload=\"IMNRC('bob.jones@localhost', this)\"", dialog);
            string sales = Browser.Get("test-hosts/Dialog.aspx?path=Head+Office%2fSales");
            Assert.Contains("onload=\"IMNRC('adams@localhost', this)\"", sales);
            Assert.Contains("onload=\"IMNRC('o\\u0027davis@localhost', this)\"", sales);

            string external = Browser.Get("test-hosts/External.aspx?path=Head+Office%2fIT");
            Assert.Contains("<a href=\"/person.aspx?accountname=bjones%40localhost\" target=\"_blank\">Jones</a>", external);
            Assert.Contains("<img src=\"/_layouts/UsersADBrowser/img/person.png\"", external);
        }

        [Fact]
        public void UserListModeHasNoTreeNorSubtreeBoxAndHidesTheLeftPane()
        {
            // This host lists users without the OU tree, so neither the tree nor the subtree box
            // renders, and a script hides LeftPane.
            string page = Browser.Get("test-hosts/External.aspx");
            Assert.DoesNotContain("tvOU", page);
            Assert.DoesNotContain("chSubTree", page);
            Assert.Contains("document.getElementById('LeftPane').style.display = 'none';", page);
        }

        [Fact]
        public void LeavingEditModeReloadsThePageWithoutItsQuery()
        {
            // Enters and then leaves edit mode through its links, and leaving answers 302 to the
            // page without its query string.
            string editing = Browser.Click(Sales, Browser.Get(Sales), "Edit Page").Text();
            HttpResponseMessage stop = Browser.Click(Sales, editing, "Stop Editing");
            Assert.Equal(HttpStatusCode.Found, stop.StatusCode);
            Assert.Equal("/Default.aspx", stop.Headers.Location.OriginalString);
        }

        [Fact]
        public void ErrorsShowInTheRedBlock()
        {
            // A path naming Domain Controllers makes filling the tree fail, and a host page
            // without the template fails to load the controls; both messages show in red.
            Assert.Contains("<font color=red><b>Error: FillTreeViewOU error - ", Browser.Get("Default.aspx?path=Domain+Controllers"));
            Assert.Contains("<font color=red><b>Error: Cannot load controls in WebPart: ", Browser.Get("test-hosts/NoTemplate.aspx"));
        }
    }

    public class UserPageJobs
    {
        [Fact]
        public void ShowsOneUsersDetails()
        {
            // Shows the details for bjones@localhost: the department, a mailto link, the manager's
            // CN taken from the DN, the default picture and presence.
            string page = Browser.Get("_layouts/UsersADBrowser/UserInfo.aspx?accountname=bjones%40localhost");
            Assert.Contains("<td>Department</td><td>IT</td>", page);
            Assert.Contains("<td>E-mail</td><td><a href=\"mailto:bjones@localhost\">bjones@localhost</a></td>", page);
            Assert.Contains("<td>Manager</td><td>Anna Smith</td>", page);
            Assert.Contains("<img src=\"/_layouts/UsersADBrowser/img/person.png\"", page);
            Assert.Contains("onload=\"IMNRC('bob.jones@localhost', this)\"", page);
            Assert.Contains("onload=\"IMNRC('o\\u0027davis@localhost', this)\"", Browser.Get("_layouts/UsersADBrowser/UserInfo.aspx?accountname=davis%40localhost"));
        }

        [Fact]
        public void AnAccountWithoutDomainShowsTheErrorLabel()
        {
            // Without @domain in the account, the page shows GetUserFromAD's error on its label
            // instead of the details.
            Assert.Contains(">GetUserFromAD error: ", Browser.Get("_layouts/UsersADBrowser/UserInfo.aspx?accountname=bjones"));
        }
    }
}
