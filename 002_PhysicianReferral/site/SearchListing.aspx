<%@ Page Language="C#" AutoEventWireup="true" Inherits="directory.SearchListing" %>
<!DOCTYPE html>
<html>
<head><title>Physician Directory</title><link rel="stylesheet" type="text/css" href="master.css" /></head>
<body>
<form id="Form1" runat="server">
<%= returnTbl %>
</form>
<img alt="" width="1" height="1" src="<%= DCSIMGSRC %>" />
</body>
</html>
