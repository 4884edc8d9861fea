<%@ Page Language="C#" AutoEventWireup="false" Inherits="login._default" %>
