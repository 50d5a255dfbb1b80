<%@ Application Language="C#" Inherits="GalteMex.SoftTokens.Website.Intranet.Global" %>
