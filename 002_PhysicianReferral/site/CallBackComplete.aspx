<%@ Page Language="C#" AutoEventWireup="true" Inherits="directory.CallBackComplete" %>
<!DOCTYPE html>
<html>
<head><title>Physician Directory</title><link rel="stylesheet" type="text/css" href="master.css" /></head>
<body>
<form id="Form1" runat="server">
<table><tr id="CallbackDisclaimerWrapper" runat="server"><td></td></tr></table>
<asp:Literal ID="CallbackDisclaimer" runat="server" />
<%= infosubmitted %>
<%= newsearch %>
</form>
<img alt="" width="1" height="1" src="<%= DCSIMGSRC %>" />
</body>
</html>
