/*
 * Reads a JSON payload from the "expenseList" request parameter, replaces the stored expense rows
 * for one month and year for each listed shop and expense type, and replies with a small JSON
 * status object. Page_Load gets the shared connection and runs the save, and Page_Unload closes
 * that connection. The save first finds the next free row id. It then builds one script of DELETE
 * statements and one multi-row INSERT, and runs both in a single transaction so a failed insert
 * also undoes the deletes. Any exception is reported as status 0 with its message.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using POSMySQL.POSControl;
using MySql.Data;
using MySql.Data.MySqlClient;
using System.Text;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Globalization;

    /// <summary>
    /// Serves as both the outer payload (month, year, list of items) and each item (shop, expense
    /// type id, amount); only the outer month and year are used, and they apply to every item.
    /// </summary>
    internal class ExpenseDataObj
    {
        private int _shopId;
        private int _expenseDataId;
        /// <summary>
        /// Kept as text and converted with Convert.ToDecimal at save time, so a non-numeric amount
        /// throws and the whole request reports status 0.
        /// </summary>
        private String _expenseAmount;
        private int _expenseYear;
        private int _expenseMonth;
        private List<ExpenseDataObj> _expenseDataList;

        public int ExpenseMonth
        {
            get { return _expenseMonth; }
            set { _expenseMonth = value; }
        }

        public int ExpenseYear
        {
            get { return _expenseYear; }
            set { _expenseYear = value; }
        }

        public String ExpenseAmount
        {
            get { return _expenseAmount; }
            set { _expenseAmount = value; }
        }

        public int ExpenseDataId
        {
            get { return _expenseDataId; }
            set { _expenseDataId = value; }
        }

        public int ShopId
        {
            get { return _shopId; }
            set { _shopId = value; }
        }

        public List<ExpenseDataObj> ExpenseDataList
        {
            get { return _expenseDataList; }
            set { _expenseDataList = value; }
        }
    }

public partial class ExpenseDataJSON : System.Web.UI.Page
{
    /// <summary>
    /// conn is replaced in Page_Load before any query, so the connection created here is never used
    /// to run commands.
    /// </summary>
    private POSMySQL.POSControl.CDBUtil dbUtil = new CDBUtil();
    MySqlConnection conn = new MySqlConnection();
    IFormatProvider dateProvider = CultureInfo.InvariantCulture;

    
    protected void Page_Load(object sender, EventArgs e)
    {
        conn = dbUtil.EstablishConnection();
        SaveExpenseShopData();       
    }

    
    protected void Page_Unload(object sender, EventArgs e)
    {
        conn.Close();
    }

    protected void SaveExpenseShopData()
    {
        String mesg = "";
        bool IsSuccess = false;
        try
        {
            string expenseList = Request.Params.Get("expenseList");
            // ExpenseDataList must be non-null, otherwise the loop below throws and the reply has
            // status 0.
            ExpenseDataObj expenseDataList = JsonConvert.DeserializeObject<ExpenseDataObj>(expenseList);

            StringBuilder expenseShopDataBuilder = new StringBuilder();
            StringBuilder expenseShopDeleteBuilder = new StringBuilder();
            List<MySqlParameter> amountParams = new List<MySqlParameter>();

            expenseShopDataBuilder.Append("INSERT INTO expenseshopdata VALUES");
            // New rows get consecutive ids from this value, e.g. a current maximum of 41 gives
            // rows 42, 43 and 44.
            int maxShopExpenseDataId = GetMaxExpenseShopData();
            // Each item adds one DELETE for its shop, expense type, month and year, and one VALUES
            // tuple whose amount is bound through its own ?amount{i} parameter.
            for (int i = 0; i < expenseDataList.ExpenseDataList.Count; i++)
            {
                //delete first the expenses for the a particular month
                expenseShopDeleteBuilder.Append(
                    "DELETE FROM expenseshopdata WHERE ShopID=" + expenseDataList.ExpenseDataList[i].ShopId + " \n" +
                    "  AND ExpenseDataID=" + expenseDataList.ExpenseDataList[i].ExpenseDataId + " \n" +
                    "  AND ExpenseMonth=" + expenseDataList.ExpenseMonth + " AND ExpenseYear=" + expenseDataList.ExpenseYear + ";"
                    );
                               
                //SAVE
                amountParams.Add(new MySqlParameter("?amount" + i,
                    Convert.ToDecimal(expenseDataList.ExpenseDataList[i].ExpenseAmount)));
                expenseShopDataBuilder.Append("(");
                // The INSERT has no column list, so the values rely on table order: id, shop,
                // expense type id, amount, month, year, two timestamps, staff id twice, then 0.
                expenseShopDataBuilder.Append(maxShopExpenseDataId + " ," + expenseDataList.ExpenseDataList[i].ShopId + ", " +
                    expenseDataList.ExpenseDataList[i].ExpenseDataId + "," + 
                    "?amount" + i + ", " +
                    expenseDataList.ExpenseMonth + ", " + expenseDataList.ExpenseYear + ", '"+
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", dateProvider) + "', ");
                expenseShopDataBuilder.Append("'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", dateProvider) + "', " + 
                    "?staffId, ?staffId, 0");

                expenseShopDataBuilder.Append(")");
                maxShopExpenseDataId++;
                // Commas go only between tuples, so the last tuple is not followed by one.
                if (i < expenseDataList.ExpenseDataList.Count - 1)
                {
                    expenseShopDataBuilder.Append(",");
                }
            }
            // The transaction starts only after both statements are built, so the MAX query above
            // runs outside it.
            MySqlTransaction transaction = conn.BeginTransaction();
            //delete first the expense of a certain month                      
            MySqlCommand dCommand = new MySqlCommand(expenseShopDeleteBuilder.ToString(), conn);
            dCommand.Transaction = transaction;
            dCommand.ExecuteNonQuery();

            //save the expense
            MySqlCommand iCommand = new MySqlCommand(expenseShopDataBuilder.ToString(), conn);
            foreach (MySqlParameter amountParam in amountParams)
            {
                iCommand.Parameters.Add(amountParam);
            }
            // The single ?staffId parameter fills both staff columns of every tuple; a missing
            // StaffID session value throws here.
            iCommand.Parameters.Add(new MySqlParameter("?staffId", Session["StaffID"].ToString()));
            iCommand.Transaction = transaction;
            try
            {
                iCommand.ExecuteNonQuery();
                transaction.Commit();
            }
            catch
            {
                // Rolling back also undoes the deletes already run, so the month keeps its old
                // rows; the rethrow passes the error to the outer catch for the status 0 reply.
                transaction.Rollback();
                throw;
            }

            IsSuccess = true;
        }
        catch (Exception ex)
        {
            mesg = ex.Message;
            IsSuccess = false;
        }
        #region JSON Builder
        StringBuilder builder = new StringBuilder("{");
        if (!IsSuccess)
        {
            // JsonConvert.ToString adds the quotes and escapes the message, so it stays valid
            // JSON.
            builder.Append("\"status\":0, \"mesg\":" + JsonConvert.ToString(mesg));
        }
        else
        {
            builder.Append("\"status\":1, \"mesg\":\"\"");
        }
        builder.Append("}");
        #endregion

        // Clearing the response drops any buffered page output, so the client receives only the
        // JSON object.
        Response.Clear();
        Response.ContentType = "application/json";
        Response.Write(builder.ToString());
    }
    /// <summary>
    /// Returns the next free ExpenseShopDataID: the current maximum plus one, or 1 when the table
    /// is empty and MAX gives NULL.
    /// </summary>
    protected int GetMaxExpenseShopData()
    {
        int maxExpenseShopDataId = 0;
        string dQuery = "SELECT MAX(ExpenseShopDataID) AS MaxExpenseShopDataID FROM expenseshopdata \n ";

        MySqlCommand dCommand = new MySqlCommand(dQuery, conn);
        using (MySqlDataReader dReader = dCommand.ExecuteReader())
        {
            if (dReader.Read())
            {
                if (dReader["MaxExpenseShopDataID"] != DBNull.Value)
                {
                    maxExpenseShopDataId =
                        Convert.ToInt32(dReader["MaxExpenseShopDataID"]);
                }
            }
        }
        return maxExpenseShopDataId + 1;
    }
}
