<%@ Page Language="C#" Inherits="Examples.CAMLFilter.Example.DemoPage" %>
