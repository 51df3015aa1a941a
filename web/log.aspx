<%@ Page Language="C#" Inherits="landelia.LoginPage" %>
<html>
<head><title>登录</title></head>
<body>
<form runat="server">
用户名: <asp:TextBox id="user" runat="server" /><br>
密码: <asp:TextBox id="pass" TextMode="Password" runat="server" /><br>
<asp:Button id="LoginButton" Text="登录" OnCommand="ckuser" runat="server" />
</form>
</body>
</html>
