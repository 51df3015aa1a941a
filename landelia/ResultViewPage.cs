/*
 * Shows one stored record with the search keywords highlighted. getdatatable looks up a data
 * source in a central registry table using the "tb" query value, and stores that source's
 * connection string and table name. Page_Load then reads the record whose id equals the "url"
 * query value from that source. It wraps each keyword in the content and title with a coloured
 * font tag. Output lands in the public fields content, title and date for the page markup, so
 * getdatatable must run before the record query.
 */
namespace landelia
{
    using System;
    using System.Configuration;
    using System.Data.SqlClient;
    using System.Web;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    public class ResultViewPage : Page
    {
        public SqlCommand comm;
        public SqlDataReader reader;
        public string constring;
        public string tableName;
        public string content;
        public string title;
        public string date;
        public string keyword;
        public string url;

        public void getdatatable()
        {
            // This local shadows the field: it opens the registry database, while the field
            // receives the source connection string built from the registry row.
            string constring = ConfigurationSettings.AppSettings["constring2"];
            SqlConnection conn = new SqlConnection(constring);
            conn.Open();
            SqlCommand comm = new SqlCommand();
            comm.Connection = conn;
            string sql = "select *  from datatable  where id=" + this.gettb() + " order by dt desc";
            comm.CommandText = sql;
            this.reader = comm.ExecuteReader();
            int i = 0;
            // If several registry rows match, the last one read wins, which under dt descending
            // order is the oldest. If none match, constring and tableName stay null and the later
            // Open fails into Page_Load's catch.
            while (this.reader.Read())
            {
                this.constring = "Data Source=" + this.reader["host"].ToString() + ";Initial Catalog=" + this.reader["db"].ToString() + ";User Id=" + this.reader["username"].ToString() + ";Password=" + this.reader["pass"];
                this.tableName = this.reader["tablename"].ToString();
            }
            this.reader.Close();
            conn.Close();
        }

        /// <summary>
        /// A missing or non-numeric "tb" falls back to 1, e.g. "tb=abc" gives 1.
        /// </summary>
        public int gettb()
        {
            int res;
            try
            {
                if (Request.QueryString["tb"] != null)
                {
                    res = int.Parse(Request.QueryString["tb"].ToString());
                }
                else
                {
                    res = 1;
                }
            }
            catch
            {
                res = 1;
            }
            return res;
        }

        public void Page_Load(object src, EventArgs e)
        {
            SqlConnection conn = null;
            // Any exception, including a missing "url" or "keyword" query value, is swallowed
            // after closing the connection, leaving whatever fields were already set.
            try
            {
                this.url = Request.QueryString["url"];
                this.url = this.url.Trim();
                this.getdatatable();
                conn = new SqlConnection(this.constring);
                conn.Open();
                this.comm = new SqlCommand();
                this.comm.Connection = conn;
                this.comm.CommandText = "select * from " + this.tableName + " where id=@id";
                this.comm.Parameters.AddWithValue("@id", this.url);
                this.reader = this.comm.ExecuteReader();
                while (this.reader.Read())
                {
                    this.content = this.reader["con"].ToString();
                    this.title = this.reader["tit"].ToString();
                    this.date = this.reader["dt"].ToString();
                }
                this.reader.Close();
                this.keyword = Request.QueryString["keyword"].ToString();
                string[] keyw = this.keyword.Split(new char[] { ' ' });
                for (int i = 0; i < keyw.Length; i++)
                {
                    // Replacement is a case-sensitive substring match, e.g. keyword "ab" turns
                    // "xabx" into "x<font ...>ab</font>x".
                    this.content = this.content.Replace(keyw[i], "<font color=#e10900 style='BACKGROUND-COLOR: #8888ff' >" + keyw[i] + "</font>");
                    this.title = this.title.Replace(keyw[i], "<font color=#e10900 style='BACKGROUND-COLOR: #8888ff' >" + keyw[i] + "</font>");
                }
                conn.Close();
            }
            catch
            {
                if (conn != null)
                {
                    conn.Close();
                }
            }
        }
    }
}
