<%@ Page Language="C#" %>
<%-- Stand-in for the SharePoint page that hosts the web part: its manager, the web part with its
     settings (what the host's tool pane stores), and the host's Edit Page / Stop Editing. --%>
<script runat="server">
    void EditPage(object sender, EventArgs e)
    {
        Manager.DisplayMode = SPWebPartManager.EditDisplayMode;
    }

    void StopEditing(object sender, EventArgs e)
    {
        Manager.DisplayMode = SPWebPartManager.BrowseDisplayMode;
    }
</script>
<html>
<head><title>Users AD Browser</title></head>
<body>
    <form runat="server">
        <SharePoint:SPWebPartManager ID="Manager" runat="server" />
        <asp:LinkButton ID="btnEditPage" runat="server" Text="Edit Page" OnClick="EditPage" />
        <asp:LinkButton ID="btnStopEditing" runat="server" Text="Stop Editing" OnClick="StopEditing" />
        <UsersADBrowser:UsersADBrowserWP ID="Browser" runat="server" IsSorting="true" UserLinkMode="Page" />
    </form>
</body>
</html>
