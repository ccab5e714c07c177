<%@ Page Language="C#" AutoEventWireup="true" Inherits="directory.CallBackComplete_mobile" %>
<!DOCTYPE html>
<html>
<head><title>Physician Directory</title><link rel="stylesheet" type="text/css" href="master_mobile.css" /></head>
<body>
<form id="Form1" runat="server">
<table><tr id="CallbackDisclaimerWrapper" runat="server"><td></td></tr></table>
<asp:Literal ID="CallbackDisclaimer" runat="server" />
<%= infosubmitted %>
<%= newsearch %>
</form>
</body>
</html>
