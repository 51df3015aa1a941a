/*
 * Runs a paged full-text search across the active data sources listed in a central registry table.
 * Page_Load strips configured filter words from the keyword, splits the rest into terms and calls
 * search. search walks the sources in order, starting from the "server" query value, and fills the
 * ten-row results array until it is full or the sources run out. CreateSource queries one source
 * with a CONTAINS condition built by getsql and bound by addparams; on a new search it also counts
 * matches for an estimate. Paging state (page, server, offset, p) travels in the next-page link,
 * and session "lk" accumulates links to pages already shown.
 */
namespace landelia
{
    using System;
    using System.Configuration;
    using System.Data;
    using System.Data.SqlClient;
    using System.Web;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    public class SearchPage : Page
    {
        /// <summary>
        /// One connection string per active source, parallel by index with tb and tbid;
        /// getdatatable sizes and fills all three.
        /// </summary>
        private string[] constring;
        public DataTable currentTable;
        public DateTime startedAt = DateTime.Now;
        /// <summary>
        /// Set to 1 on a new search, which CreateSource reads as the signal to run its count query.
        /// The count then replaces it, so later sources skip counting unless that count was itself
        /// 1.
        /// </summary>
        public long total = 0L;
        public string keyword;
        public string boolOperator;
        public string operatorParam;
        public string messages;
        public Label resultLabel;
        public Label nextPageLabel;
        public Label infoLabel;
        /// <summary>
        /// Ten result rows, each holding content, title, url, date, source id and record id in that
        /// order; search fills them from row 0 upward.
        /// </summary>
        public string[,] results = new string[10, 6];
        public string[] arr;
        public string[] filterWords;
        public string filterString = ConfigurationSettings.AppSettings["filter-string"];
        private string[] tb;
        public string[] tbid;
        private int crtotal;
        public int tableCount = 0;
        public char[] separators = new char[] { 'Й' };
        public string separatorText = "Й";
        public int pageNumber;

        public void Page_Load(object src, EventArgs e)
        {
            this.infoLabel.Text = "<font color=black size=-1>webinfo免费提供</font>";
            // A value of 1 in "a" marks a new search: it clears the session link history and
            // triggers the count estimate.
            if (this.GetNewSearchFlag() == 1)
            {
                Session["lk"] = "";
                this.total = 1L;
            }
            this.pageNumber = this.GetPageNumber();
            this.operatorParam = Request.QueryString["opor"];
            if (this.operatorParam == "1")
            {
                this.boolOperator = "or";
            }
            else
            {
                this.boolOperator = "and";
            }
            this.keyword = Request.QueryString["keyword"] ?? "";
            this.filterWords = this.filterString.Split(new char[] { ' ' });
            // The last entry of the filter setting is never applied: with "a b c" only "a" and "b"
            // are removed.
            for (int i = 0; i < (this.filterWords.Length - 1); i++)
            {
                if (this.keyword.IndexOf(this.filterWords[i]) != -1)
                {
                    this.messages = this.messages + "'" + this.filterWords[i] + "'的使用过于频繁，已被忽略";
                    // Replacing with a space keeps neighbouring terms apart. Matching is by
                    // substring, so a filter word inside a longer term splits it.
                    this.keyword = this.keyword.Replace(this.filterWords[i], " ");
                }
            }
            this.keyword = this.keyword.Trim();
            // Collapsing repeated spaces keeps Split from producing empty terms between words; an
            // empty keyword still yields one empty term.
            while (this.keyword.IndexOf("  ") != -1)
            {
                this.keyword = this.keyword.Replace("  ", " ");
            }
            this.arr = this.keyword.Split(new char[] { ' ' });
            this.search();
        }

        public string getsql(string tb)
        {
            string sql = "select  top " + (this.pageNumber * 10) + "  con,url,dt,tit,id from " + tb + " where  ";
            for (int i = 0; i < (this.arr.Length - 1); i++)
            {
                if (this.arr[i] != "")
                {
                    sql = sql + " contains(con,@k" + i + ") " + this.boolOperator;
                }
            }
            return (sql + " contains(con,@k" + (this.arr.Length - 1) + ") order by dt desc");
        }

        public string getsql2(string tb)
        {
            string sql = "select  count(*) as ct from " + tb + " where  ";
            for (int i = 0; i < (this.arr.Length - 1); i++)
            {
                if (this.arr[i] != "")
                {
                    sql = sql + " contains(con,@k" + i + ") " + this.boolOperator;
                }
            }
            return (sql + " contains(con,@k" + (this.arr.Length - 1) + ") ");
        }

        /// <summary>
        /// Adds one parameter per term, empty ones included, so the names line up with the indexes
        /// getsql and getsql2 use.
        /// </summary>
        public void addparams(SqlCommand comm)
        {
            for (int i = 0; i < this.arr.Length; i++)
            {
                comm.Parameters.AddWithValue("@k" + i, this.arr[i]);
            }
        }

        /// <summary>
        /// Each pass requests only the rows still missing (10 - res), so results never overflows.
        /// When a source runs short, page resets to 1 and first is set. offset then records how
        /// many rows were requested from the last source, and the next-page link uses it to resume.
        /// </summary>
        public void search()
        {
            this.getdatatable();
            int res = 0;
            int server = this.getcrserver();
            int offset = this.getoffset();
            int dr = 0;
            int first = 0;
            int ac = this.getacserver();
            int sum = 0;
            int page = this.getcrpage();
            int tot = 0;
            // A link to the page being shown, built from the incoming state; it is added to the
            // session history only if not already present.
            string tlk = "se.aspx?page=" + page + "&server=" + server + "&offset=" + offset + "&keyword=" + UrlParam(this.keyword) + "&p=" + this.pageNumber + "&opor=" + UrlParam(this.operatorParam);
            while ((res < 10) && (server < this.constring.Length))
            {
                sum++;
                int pagesize = 10 - res;
                this.currentTable = this.CreateSource(this.constring[server], this.tb[server], page, pagesize, offset);
                for (int i = 0; i < this.currentTable.Rows.Count; i++)
                {
                    this.results[tot, 0] = this.currentTable.Rows[i]["con"].ToString();
                    this.results[tot, 1] = this.currentTable.Rows[i]["tit"].ToString();
                    this.results[tot, 2] = this.currentTable.Rows[i]["url"].ToString();
                    this.results[tot, 3] = this.currentTable.Rows[i]["dt"].ToString();
                    this.results[tot, 4] = this.tbid[server];
                    this.results[tot, 5] = this.currentTable.Rows[i]["id"].ToString();
                    tot++;
                }
                res += this.currentTable.Rows.Count;
                if (res < 10)
                {
                    page = 1;
                    first = 1;
                }
                // Worked case: page 1 from server 0 with offset 0, where source 0 returns 4 rows,
                // so page stays 1 and offset becomes 10. Source 1 is asked for 6 and offset
                // becomes 6, giving a next link of server 1, offset 6, which skips those 6 rows.
                if ((offset == 0) || (offset == 10) || (first == 1))
                {
                    offset = pagesize;
                }
                server++;
                if (server > (this.constring.Length - 1))
                {
                    break;
                }
            }
            string addr;
            // server - 1 undoes the final increment, pointing at the last source read. If one
            // source filled the page, the link stays on it and advances page, e.g. page 1 with
            // offset 10 leads to page 2 skipping 10 rows. Otherwise the link restarts at page 1 of
            // that source with the carried offset.
            if (first == 0)
            {
                addr = "'se.aspx?page=" + (this.getcrpage() + 1) + "&server=" + (server - 1) + "&offset=" + offset + "&keyword=" + UrlParam(this.keyword) + "&p=" + (this.pageNumber + 1) + "&opor=" + UrlParam(this.operatorParam) + "'";
                this.nextPageLabel.Text = "<a href=" + addr + ">下一页</a>";
            }
            else
            {
                addr = "'se.aspx?page=1&server=" + (server - 1) + "&offset=" + offset + "&keyword=" + UrlParam(this.keyword) + "&p=" + (this.pageNumber + 1) + "&opor=" + UrlParam(this.operatorParam) + "'";
                this.nextPageLabel.Text = "<a href=" + addr + ">下一页</a>";
            }
            string uur = "";
            try
            {
                // A missing session value makes ToString throw; the catch resets it to empty,
                // leaving the history label unset on this request.
                uur = Session["lk"].ToString();
                if (uur.IndexOf(tlk) == -1)
                {
                    Session["lk"] = uur + "&nbsp;<a href='" + tlk + "'>" + this.pageNumber + "</a>&nbsp;";
                }
                this.resultLabel.Text = Session["lk"].ToString();
            }
            catch
            {
                Session["lk"] = "";
            }
        }

        /// <summary>
        /// Null becomes empty, and apostrophes are escaped too because the links sit inside
        /// single-quoted href attributes.
        /// </summary>
        private static string UrlParam(string value)
        {
            if (value == null)
            {
                return "";
            }
            return HttpUtility.UrlEncode(value).Replace("'", "%27");
        }

        /// <summary>
        /// This and the readers below parse one integer query value and fall back to a default when
        /// it is missing or not a number: 1 for "page", "p", "ac" and "dr", and 0 for "a", "offset"
        /// and "server".
        /// </summary>
        public int getcrpage()
        {
            int res;
            try
            {
                if (Request.QueryString["page"] != null)
                {
                    res = int.Parse(Request.QueryString["page"].ToString());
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

        public int GetNewSearchFlag()
        {
            int res;
            try
            {
                if (Request.QueryString["a"] != null)
                {
                    res = int.Parse(Request.QueryString["a"].ToString());
                }
                else
                {
                    res = 0;
                }
            }
            catch
            {
                res = 0;
            }
            return res;
        }

        public int GetPageNumber()
        {
            int res;
            try
            {
                if (Request.QueryString["p"] != null)
                {
                    res = int.Parse(Request.QueryString["p"].ToString());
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

        public int getacserver()
        {
            int res;
            try
            {
                if (Request.QueryString["ac"] != null)
                {
                    res = int.Parse(Request.QueryString["ac"].ToString());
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

        public int getdr()
        {
            int res;
            try
            {
                if (Request.QueryString["dr"] != null)
                {
                    res = int.Parse(Request.QueryString["dr"].ToString());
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

        public int getoffset()
        {
            int res;
            try
            {
                if (Request.QueryString["offset"] != null)
                {
                    res = int.Parse(Request.QueryString["offset"].ToString());
                }
                else
                {
                    res = 0;
                }
            }
            catch
            {
                res = 0;
            }
            return res;
        }

        public int getcrserver()
        {
            int res;
            try
            {
                if (Request.QueryString["server"] != null)
                {
                    res = int.Parse(Request.QueryString["server"].ToString());
                }
                else
                {
                    res = 0;
                }
            }
            catch
            {
                res = 0;
            }
            return res;
        }

        /// <summary>
        /// Counts active registry rows first to size the arrays, then fills them in dt descending
        /// order; that order defines the server indexes carried in links. With no active rows it
        /// writes a message and ends the response, so search never runs on empty arrays.
        /// </summary>
        public void getdatatable()
        {
            string constring = ConfigurationSettings.AppSettings["constring2"];
            SqlConnection conn = new SqlConnection(constring);
            conn.Open();
            SqlCommand comm = new SqlCommand();
            comm.Connection = conn;
            string sql = "select count(*)as ct from datatable where isa='a'";
            comm.CommandText = sql;
            SqlDataReader dr = comm.ExecuteReader();
            while (dr.Read())
            {
                this.tableCount = int.Parse(dr["ct"].ToString());
            }
            dr.Close();
            if (this.tableCount == 0)
            {
                conn.Close();
                base.Response.Write("没有活动的数据表");
                base.Response.End();
            }
            this.constring = new string[this.tableCount];
            this.tb = new string[this.tableCount];
            this.tbid = new string[this.tableCount];
            sql = "select *  from datatable where isa='a' order by dt desc";
            comm.CommandText = sql;
            dr = comm.ExecuteReader();
            int i = 0;
            while (dr.Read())
            {
                this.constring[i] = "Data Source=" + dr["host"].ToString() + ";Initial Catalog=" + dr["db"].ToString() + ";User Id=" + dr["username"].ToString() + ";Password=" + dr["pass"];
                this.tb[i] = dr["tablename"].ToString();
                this.tbid[i] = dr["id"].ToString();
                i++;
            }
            dr.Close();
            conn.Close();
        }

        /// <summary>
        /// Rows skipped are (cp*10)-10+offset, with offset 10 treated as 0: page 3 with offset 10
        /// skips 20, and page 1 with offset 6 skips 6. pagesize caps the rows kept.
        /// </summary>
        public DataTable CreateSource(string constring, string tb, int cp, int pagesize, int offset)
        {
            if (offset == 10)
            {
                offset = 0;
            }
            SqlConnection conn = new SqlConnection(constring);
            if (this.total == 1L)
            {
                try
                {
                    conn.Open();
                    SqlCommand comm = new SqlCommand();
                    comm.Connection = conn;
                    string sql = this.getsql2(tb);
                    comm.CommandText = sql;
                    this.addparams(comm);
                    SqlDataReader dr = comm.ExecuteReader();
                    while (dr.Read())
                    {
                        this.total = int.Parse(dr["ct"].ToString());
                    }
                    dr.Close();
                    // The estimate multiplies this one source's count by the number of sources,
                    // e.g. 50 matches and 3 sources reports 150. A failed count is ignored.
                    this.messages = this.messages + " &nbsp;&nbsp    预计一共有<b>" + (this.total * this.tableCount) + "个结果</b>";
                }
                catch
                {
                }
            }
            string newsql = this.getsql(tb);
            DataSet ds = new DataSet();
            try
            {
                SqlDataAdapter myCommand = new SqlDataAdapter(newsql, conn);
                this.addparams(myCommand.SelectCommand);
                // The query already stops at pageNumber*10 rows, so the skip can pass its end and
                // return fewer rows, which search treats as the source running short.
                myCommand.Fill(ds, (cp * 10) - 10 + offset, pagesize, "con");
            }
            catch (Exception e)
            {
                // The error message is appended, then Redirect ends the response, so the return
                // below is not reached.
                conn.Close();
                this.messages = this.messages + e.Message;
                base.Response.Redirect("error.htm");
            }
            conn.Close();
            return ds.Tables["con"];
        }
    }
}
