<%@ Page Language="C#" AutoEventWireup="true" Inherits="PhysicianReferral.PrintProfile_mobile" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title>Physician Directory</title><link rel="stylesheet" type="text/css" href="master_mobile.css" /></head>
<body>
<form id="form1" runat="server">
</form>
</body>
</html>
