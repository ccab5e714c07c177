<%@ Page Language="C#" AutoEventWireup="true" Inherits="PhysicianReferral.PrintProfile" %>
<!DOCTYPE html>
<html>
<head><title>Physician Directory</title><link rel="stylesheet" type="text/css" href="master.css" /></head>
<body>
<form id="form1" runat="server">
</form>
</body>
</html>
