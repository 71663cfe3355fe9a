<%@ Control Language="C#" %>
<%-- Layout of the UsersADBrowser web part: UsersADBrowserWP finds these controls by ID. --%>
<script type="text/javascript">
    function UserClick(query) {
        window.open('/_layouts/UsersADBrowser/UserInfo.aspx?' + query, 'UserInfo', 'width=520,height=600,resizable=yes,scrollbars=yes');
    }
    function DisplayDefaultImage(img) {
        img.onerror = null;
        img.src = '/_layouts/UsersADBrowser/img/person.png';
    }
</script>
<div>
    <asp:TextBox ID="txtSearch" runat="server" />
    <asp:ImageButton ID="btnSearch" runat="server" ImageUrl="/_layouts/images/gosearch.gif" AlternateText="Search" />
    <asp:LinkButton ID="btnExport" runat="server" Text="Export" />
    <asp:CheckBox ID="chSubTree" runat="server" AutoPostBack="true" Text="Include sub-units" />
</div>
<table id="spltContainer" width="100%">
    <tr>
        <td id="LeftPane" valign="top">
            <asp:XmlDataSource ID="xmlOUTreeData" runat="server" XPath="/items/item" />
            <asp:TreeView ID="tvOU" runat="server" SelectedNodeStyle-Font-Bold="true">
                <DataBindings>
                    <asp:TreeNodeBinding DataMember="item" TextField="title" ValueField="title" />
                </DataBindings>
            </asp:TreeView>
        </td>
        <asp:PlaceHolder ID="phSplitterCode" runat="server">
            <td style="width: 4px; border-left: 1px solid #ccc"></td>
        </asp:PlaceHolder>
        <td valign="top">
            <asp:DataGrid ID="dgUserList" runat="server" AutoGenerateColumns="false" AllowPaging="true" PagerStyle-Mode="NumericPages" />
            Total: <asp:Label ID="lblTotalValue" runat="server" />
        </td>
    </tr>
</table>
