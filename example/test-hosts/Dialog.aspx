<%@ Page Language="C#" %>
<%-- A host page for the tests, with settings other than the example's. --%>
<html>
<body>
    <form runat="server">
        <SharePoint:SPWebPartManager ID="Manager" runat="server" />
        <UsersADBrowser:UsersADBrowserWP ID="Browser" runat="server" UserLinkMode="DialogWindow" IsShowPhoto="true" ImageFormatUrl="/photos/{DOMAIN}/{LOGIN}.jpg" IsShowPresence="true" />
    </form>
</body>
</html>
