<%@ Page Language="C#" AutoEventWireup="true" Inherits="directory.SearchListing_mobile" %>
<!DOCTYPE html>
<html>
<head><title>Physician Directory</title><link rel="stylesheet" type="text/css" href="master_mobile.css" /></head>
<body>
<form id="Form1" runat="server">
<%= returnTbl %>
</form>
</body>
</html>
