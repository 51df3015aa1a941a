<%@ Page Language="C#" Inherits="landelia.ResultViewPage" %>
<html>
<head><title>快照</title></head>
<body>
<h3><%= title %></h3>
<%= date %>
<hr>
<%= content %>
</body>
</html>
