<%@ Page Language="C#" AutoEventWireup="true" Inherits="PhysicianReferral.EmailProfile_mobile" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title>Physician Directory</title><link rel="stylesheet" type="text/css" href="master_mobile.css" /></head>
<body>
<form id="form1" runat="server">
<asp:Literal ID="ErrorMessage" runat="server" />
<asp:TextBox ID="EmailAddress" runat="server" />
<asp:Button ID="SendEmail" runat="server" Text="Search" OnClick="SendEmail_Click" />
</form>
</body>
</html>
