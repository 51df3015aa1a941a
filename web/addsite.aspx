<%@ Page Language="C#" Inherits="landelia.SubmitSitePage" %>
<html>
<head><title>提交网站</title></head>
<body>
<form runat="server">
<asp:Label id="noticeLabel" runat="server" /><br>
<asp:Button id="enableButton" Text="提交网站" OnCommand="ShowAddForm" runat="server" />
<asp:TextBox id="url" Columns="60" runat="server" />
<asp:DropDownList id="taskDropdown" runat="server">
  <asp:ListItem Value="1">1层</asp:ListItem>
  <asp:ListItem Value="2">2层</asp:ListItem>
  <asp:ListItem Value="3">3层</asp:ListItem>
</asp:DropDownList>
<asp:Button id="addButton" Text="添加" OnCommand="add_action" runat="server" />
<br>
<asp:Label id="statusLabel" runat="server" />
</form>
</body>
</html>
