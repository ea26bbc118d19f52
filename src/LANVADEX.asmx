<%@ WebService Language="C#" CodeBehind="LANVADEX.asmx.cs" Class="DALRORIA.LANVADEX" %>
