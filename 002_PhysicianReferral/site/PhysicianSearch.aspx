<%@ Page Language="C#" AutoEventWireup="true" Inherits="directory.PhysicianSearch" %>
<!DOCTYPE html>
<html>
<head><title>Physician Directory</title><link rel="stylesheet" type="text/css" href="master.css" /></head>
<body>
<form id="Form1" runat="server">
<asp:Label ID="lblError" runat="server" />
<asp:Panel ID="CustomSearchLayout" runat="server"></asp:Panel>
<asp:PlaceHolder ID="CustomSearchPlaceholder" runat="server" />
<asp:Button ID="CustomSearchSubmit" runat="server" Text="Search" OnClick="CustomSearchSubmit_Click" />
<asp:Label ID="BottomLabel" runat="server" />
<table id="searchTable" runat="server"><tr><td></td></tr></table>
<table><tr id="specSearchCell" runat="server"><td></td></tr></table>
<asp:Label ID="SpecialtyLabel" runat="server" />
<asp:DropDownList ID="specSearch" runat="server"><asp:ListItem Value=""></asp:ListItem></asp:DropDownList>
<table><tr id="facudfSearchCell" runat="server"><td></td></tr></table>
<table><tr><td id="facudfSearchCellLbl" runat="server"></td></tr></table>
<asp:Label ID="FacUdfLabel" runat="server" />
<asp:DropDownList ID="facudfSearch" runat="server"><asp:ListItem Value=""></asp:ListItem></asp:DropDownList>
<table><tr id="interestSearchCell" runat="server"><td></td></tr></table>
<asp:Label ID="InterestLabel" runat="server" />
<asp:DropDownList ID="interestSearch" runat="server"><asp:ListItem Value=""></asp:ListItem></asp:DropDownList>
<table><tr id="locSearchCell" runat="server"><td></td></tr></table>
<asp:Label ID="LocationLabel" runat="server" />
<asp:DropDownList ID="locSearch" runat="server"><asp:ListItem Value=""></asp:ListItem></asp:DropDownList>
<table><tr id="medGroupSearchCell" runat="server"><td></td></tr></table>
<asp:Label ID="MedicalGroupLabel" runat="server" />
<asp:DropDownList ID="medGroupSearch" runat="server"><asp:ListItem Value=""></asp:ListItem></asp:DropDownList>
<table><tr id="insuranceSearchCell" runat="server"><td></td></tr></table>
<asp:Label ID="InsuranceLabel" runat="server" />
<asp:DropDownList ID="insuranceSearch" runat="server"><asp:ListItem Value=""></asp:ListItem></asp:DropDownList>
<table><tr id="affiliationSearchCell" runat="server"><td></td></tr></table>
<asp:Label ID="AffiliationLabel" runat="server" />
<asp:DropDownList ID="Affiliation" runat="server"><asp:ListItem Value=""></asp:ListItem></asp:DropDownList>
<table><tr id="educationSearchCell" runat="server"><td></td></tr></table>
<asp:Label ID="EducationLabel" runat="server" />
<asp:DropDownList ID="educationSearch" runat="server"><asp:ListItem Value=""></asp:ListItem></asp:DropDownList>
<table><tr id="languageSearchCell" runat="server"><td></td></tr></table>
<asp:Label ID="LanguageLabel" runat="server" />
<asp:DropDownList ID="languageList" runat="server"><asp:ListItem Value=""></asp:ListItem></asp:DropDownList>
<table><tr id="ethnicSearchCell" runat="server"><td></td></tr></table>
<asp:Label ID="EthnicLabel" runat="server" />
<asp:DropDownList ID="ethnicList" runat="server"><asp:ListItem Value=""></asp:ListItem></asp:DropDownList>
<table><tr id="nameSearchCell" runat="server"><td></td></tr></table>
<asp:Label ID="FirstNameLabel" runat="server" />
<asp:TextBox ID="fNameSearch" runat="server" />
<asp:Label ID="LastNameLabel" runat="server" />
<asp:TextBox ID="lNameSearch" runat="server" />
<table><tr id="weekendsSearchCell" runat="server"><td></td></tr></table>
<asp:CheckBox ID="weekendSearch" runat="server" />
<asp:Label ID="WeekendLabel" runat="server" />
<table><tr id="weekdaysSearchCell" runat="server"><td></td></tr></table>
<asp:CheckBox ID="weekdaySearch" runat="server" />
<asp:Label ID="WeekdayLabel" runat="server" />
<table><tr id="eveningsSearchCell" runat="server"><td></td></tr></table>
<asp:CheckBox ID="eveningSearch" runat="server" />
<asp:Label ID="EveningsLabel" runat="server" />
<table><tr id="gender" runat="server"><td></td></tr></table>
<asp:Label ID="GenderLabel" runat="server" />
<asp:ListBox ID="genderList" runat="server" SelectionMode="Multiple"><asp:ListItem Value=""></asp:ListItem></asp:ListBox>
<table><tr id="ageRangeSearchCell" runat="server"><td></td></tr></table>
<asp:Label ID="AgeRangeLabel" runat="server" />
<asp:TextBox ID="fromRange" runat="server" />
<asp:TextBox ID="toRange" runat="server" />
<table><tr id="zipSearch" runat="server"><td></td></tr></table>
<asp:Label ID="ZipLabel" runat="server" />
<asp:TextBox ID="zipText" runat="server" />
<asp:Label ID="RadiusLabel" runat="server" />
<asp:TextBox ID="radiusText" runat="server" />
<asp:Label ID="MilesLabel" runat="server" />
<asp:Button ID="submitBtn" runat="server" Text="Search" OnClick="submitBtn_Click" />
</form>
<img alt="" width="1" height="1" src="<%= DCSIMGSRC %>" />
</body>
</html>
