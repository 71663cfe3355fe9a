<%@ Control Language="C#" Inherits="UsersADBrowser.Controls.UserInfoControl" %>
<asp:Label ID="lblErrorMsg" runat="server" ForeColor="Red" />
<asp:DetailsView ID="dvUserInfo" runat="server" AutoGenerateRows="false" />
