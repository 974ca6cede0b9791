<%@ Page Language="C#" AutoEventWireup="true" Inherits="ExpenseDataJSON" %>
