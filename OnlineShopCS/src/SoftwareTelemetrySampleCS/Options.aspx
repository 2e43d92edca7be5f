<%@ Page Language="C#" Inherits="SoftwareTelemetrySampleCS.Options" %>
<html>
<body>
<form id="form1" runat="server">
<asp:Label id="requestsizelabel" runat="server" Text="Request size" />
<asp:TextBox id="requestsize" runat="server" />
<asp:Label id="workerthreadslabel" runat="server" Text="Worker threads" />
<asp:TextBox id="workerthreads" runat="server" />
<asp:Button id="settings" runat="server" Text="Save" OnClick="ModifySettings" />
</form>
</body>
</html>
