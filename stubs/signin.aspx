<%-- Stand-in for the point-of-sale application's sign-in, which is not in this repository:
     keeps the given staff id in Session["StaffID"]. Call: /stubs/signin.aspx?StaffID=7 --%>
<%@ Page Language="C#" %>
<% Session["StaffID"] = Request.Params.Get("StaffID"); %>
