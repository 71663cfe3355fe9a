<%@ Page Language="C#" Inherits="UsersADBrowser.Pages.UserInfo" %>
<%@ Register TagPrefix="UsersADBrowser" TagName="UserInfo" Src="~/_controltemplates/UsersADBrowser/UserInfoControl.ascx" %>
<html>
<head>
    <title>User</title>
    <script type="text/javascript">
        function DisplayDefaultImage(img) {
            img.onerror = null;
            img.src = '/_layouts/UsersADBrowser/img/person.png';
        }
    </script>
</head>
<body>
    <form runat="server">
        <UsersADBrowser:UserInfo ID="UserInfo" runat="server"
            LDAPProperties="sn,givenName,title,department,telephoneNumber,physicalDeliveryOfficeName,mail,manager"
            IsShowPhoto="true" ImageFormatUrl="" ImageWidth="96" IsShowPresence="true" CachingTime="20" />
    </form>
</body>
</html>
