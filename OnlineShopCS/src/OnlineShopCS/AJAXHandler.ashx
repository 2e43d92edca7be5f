<%@ WebHandler Language="C#" Class="OnlineShopCS.AJAXHandler" %>
