<%@ Page Language="C#" Inherits="landelia.SearchPage" %>
<html>
<head><title>搜索结果</title></head>
<body>
<a href="index.htm">新的搜索</a> <asp:Label id="infoLabel" runat="server" /><br>
<%= messages %>
<% for (int i = 0; i < 10; i++) { if (results[i, 2] == null) continue; %>
<p><a href="<%= results[i, 2] %>"><%= results[i, 1] %></a><br>
<%= results[i, 0].Length > 200 ? results[i, 0].Substring(0, 200) : results[i, 0] %><br>
<%= results[i, 3] %> <a href="view.aspx?tb=<%= results[i, 4] %>&url=<%= results[i, 5] %>&keyword=<%= HttpUtility.UrlEncode(keyword) %>">快照</a></p>
<% } %>
<asp:Label id="nextPageLabel" runat="server" /><br>
<asp:Label id="resultLabel" runat="server" />
</body>
</html>
