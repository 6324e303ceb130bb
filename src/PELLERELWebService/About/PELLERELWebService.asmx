<%@ WebService Language="C#" Class="SyteLio.PELLERELWebService" %>
