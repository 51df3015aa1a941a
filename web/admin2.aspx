<%@ Page Language="C#" Inherits="landelia.admin2" %>
<html>
<head><title>webspider 管理</title></head>
<body>
<form runat="server">
<asp:Button id="bt6" Text="添加数据库" OnCommand="bt_tb_4" runat="server" />
<asp:Button id="bt7" Text="设置table order" OnCommand="in_1" runat="server" />
<asp:Button id="bt9" Text="统计mssql数据表列表" OnCommand="st_1" runat="server" />
<hr>
<b><%= ms %></b><br>
<asp:DropDownList id="dp1" runat="server">
  <asp:ListItem Value="0">移动</asp:ListItem>
  <asp:ListItem Value="1">停止</asp:ListItem>
  <asp:ListItem Value="2">启动</asp:ListItem>
  <asp:ListItem Value="3">删除</asp:ListItem>
  <asp:ListItem Value="4">设为普通spider</asp:ListItem>
  <asp:ListItem Value="5">设为主spider</asp:ListItem>
</asp:DropDownList>
<asp:Button id="bt1" Text="确定" OnCommand="bt_tid_1" runat="server" />
<asp:TextBox id="tb1" runat="server" />
<asp:Button id="bt2" Text="移动到此数据表id" OnCommand="bt_tid_2" runat="server" />
<asp:DropDownList id="dp2" runat="server">
  <asp:ListItem Value="0">增量填充</asp:ListItem>
  <asp:ListItem Value="1">添加数据表</asp:ListItem>
  <asp:ListItem Value="2">添加spider</asp:ListItem>
  <asp:ListItem Value="3">灭活</asp:ListItem>
  <asp:ListItem Value="4">激活</asp:ListItem>
  <asp:ListItem Value="5">添加数据库</asp:ListItem>
  <asp:ListItem Value="6">删除数据表</asp:ListItem>
  <asp:ListItem Value="7">自动模式</asp:ListItem>
  <asp:ListItem Value="8">手动模式</asp:ListItem>
</asp:DropDownList>
<asp:Button id="bt3" Text="确定" OnCommand="bt_tb_1" runat="server" />
<br>
<asp:TextBox id="tb2" Columns="80" runat="server" />
<asp:Button id="bt4" Text="添加数据表" OnCommand="bt_tb_2" runat="server" />
<asp:Button id="bt5" Text="添加数据库" OnCommand="bt_tb_3" runat="server" />
<br>
<asp:TextBox id="file" TextMode="MultiLine" Rows="6" Columns="80" runat="server" />
<asp:TextBox id="spiderid" runat="server" />
<asp:Button id="bt11" Text="添加spider" OnCommand="bt_tb_11" runat="server" />
<asp:TextBox id="ltot" runat="server" />
<asp:TextBox id="mainspider" runat="server" />
<asp:Button id="bt10" Text="设置自动模式" OnCommand="bt_tb_10" runat="server" />
<asp:TextBox id="tableid" runat="server" />
<asp:Label id="lb1" runat="server" />
<asp:TextBox id="tableorder" runat="server" />
<asp:Button id="bt8" Text="确定设置" OnCommand="in_2" runat="server" />
<hr>
<%= ls %>
<%= ls2 %>
<%= ls3 %>
</form>
</body>
</html>
