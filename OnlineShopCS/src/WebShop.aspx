<%@ Page Language="C#" Inherits="WebShop" %>
<html>
<body>
<form runat="server">
<asp:HiddenField id="apmcontext" runat="server" />
<asp:Label id="label" runat="server" Text="Article ID" />
<asp:TextBox id="box" runat="server" />
<asp:Button id="button" runat="server" Text="Order" OnClick="WebShopWebMethod" />
<asp:Label id="desclabel" runat="server" Text="Description" />
<asp:TextBox id="description" runat="server" />
<asp:Label id="availlabel" runat="server" Text="Availability" />
<asp:TextBox id="availability" runat="server" />
</form>
</body>
</html>
