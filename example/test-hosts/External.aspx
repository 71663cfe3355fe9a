<%@ Page Language="C#" %>
<%-- A host page for the tests, with settings other than the example's. --%>
<html>
<body>
    <form runat="server">
        <SharePoint:SPWebPartManager ID="Manager" runat="server" />
        <UsersADBrowser:UsersADBrowserWP ID="Browser" runat="server" UserLinkMode="ExternalPage" ExternalPageUrl="/person.aspx" IsShowPhoto="true" ViewMode="UserList" />
    </form>
</body>
</html>
