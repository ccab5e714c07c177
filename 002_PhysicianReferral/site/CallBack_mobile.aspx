<%@ Page Language="C#" AutoEventWireup="true" Inherits="directory.CallBack_mobile" %>
<!DOCTYPE html>
<html>
<head><title>Physician Directory</title><link rel="stylesheet" type="text/css" href="master_mobile.css" /></head>
<body>
<form id="Form1" runat="server" action='<%# "CallBack_mobile.aspx?from=save&link=" + Server.UrlEncode(dirLink.Value) + "&type=" + Server.UrlEncode(dirTypeField.Value) + "&name=" + Server.UrlEncode(dirNameField.Value) %>'>
<table><tr id="CallbackDisclaimerWrapper" runat="server"><td></td></tr></table>
<asp:Literal ID="CallbackDisclaimer" runat="server" />
<asp:Label ID="dirType" runat="server" />
<asp:Label ID="dirName" runat="server" />
<select id="enrTitle" name="enrTitle" runat="server"></select>
<input type="text" id="enrFirst" name="enrFirst" runat="server" />
<input type="text" id="enrLast" name="enrLast" runat="server" />
<table><tr id="addr1ID" runat="server"><td></td></tr></table>
<input type="text" id="enrAddress" name="enrAddress" runat="server" />
<table><tr id="addr2ID" runat="server"><td></td></tr></table>
<input type="text" id="enrAddress2" name="enrAddress2" runat="server" />
<table><tr id="cityID" runat="server"><td></td></tr></table>
<input type="text" id="enrCity" name="enrCity" runat="server" />
<table><tr id="stateID" runat="server"><td></td></tr></table>
<asp:DropDownList ID="enrState" runat="server"><asp:ListItem Value=""></asp:ListItem></asp:DropDownList>
<table><tr id="zipID" runat="server"><td></td></tr></table>
<input type="text" id="enrZip" name="enrZip" runat="server" />
<input type="text" id="enrPhone" name="enrPhone" runat="server" />
<input type="text" id="enrWorkPhone" name="enrWorkPhone" runat="server" />
<input type="text" id="enrWorkExt" name="enrWorkExt" runat="server" />
<input type="text" id="enrEmail" name="enrEmail" runat="server" />
<asp:DropDownList ID="howHeard" runat="server"><asp:ListItem Value=""></asp:ListItem></asp:DropDownList>
<asp:DropDownList ID="dateList" runat="server"><asp:ListItem Value=""></asp:ListItem></asp:DropDownList>
<asp:DropDownList ID="callTimeFrom" runat="server"><asp:ListItem Value=""></asp:ListItem></asp:DropDownList>
<asp:DropDownList ID="callTimeTo" runat="server"><asp:ListItem Value=""></asp:ListItem></asp:DropDownList>
<table><tr id="noteLabelID" runat="server"><td></td></tr></table>
<table><tr id="noteID" runat="server"><td></td></tr></table>
<textarea id="additionalInfo" name="additionalInfo" runat="server"></textarea>
<input type="hidden" id="dirLink" name="dirLink" runat="server" />
<table><tr><td id="brochureInfo" runat="server"></td></tr></table>
<table id="brochureTbl" runat="server"><tr><td></td></tr></table>
<asp:Label ID="CallBottLabel" runat="server" />
<input type="hidden" id="dirTypeField" name="dirTypeField" runat="server" />
<input type="hidden" id="dirNameField" name="dirNameField" runat="server" />
<input type="hidden" id="brochureField" name="brochureField" runat="server" />
<input type="submit" value="Submit" />
</form>
</body>
</html>
