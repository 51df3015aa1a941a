/*
 * Lets visitors submit a site URL into a crawl list. Page_Load opens one shared connection from
 * configuration, stops the response if the task table is empty, and hides the entry controls until
 * ShowAddForm reveals them. add_action allows a submission when the "auth" query value matches, or
 * when the site is open and no cool-down cookie exists. It rejects URLs already listed and assigns
 * new ones to the task with the fewest list rows. It then sets a cookie that blocks further
 * submissions for the configured number of minutes.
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

    public class SubmitSitePage : Page
    {
        public TextBox url;
        public Button addButton;
        public Button enableButton;
        /// <summary>
        /// Opened in Page_Load and shared by every query method. Several paths close it early, and
        /// Page_Unload closes it again, which SqlConnection allows.
        /// </summary>
        public SqlConnection conn;
        public string type = "";
        public DropDownList taskDropdown;
        public Label statusLabel;
        public Label noticeLabel;
        public DateTime submittedAt;
        public int sessionCount;

        public void addcookies()
        {
            HttpCookie cookie = new HttpCookie("webspider_addsite");
            DateTime Now = DateTime.Now;
            // The "timespan" setting is in minutes, since TimeSpan takes days, hours, minutes and
            // seconds; e.g. 30 expires the cookie half an hour from now.
            int timespan = int.Parse(ConfigurationSettings.AppSettings["timespan"]);
            TimeSpan time = new TimeSpan(0, 0, timespan, 0);
            cookie.Expires = Now.Add(time);
            // add_action checks only that the cookie exists, not this value.
            cookie.Values.Add("add", "1");
            this.Response.AppendCookie(cookie);
        }

        protected SqlConnection start()
        {
            string constring = ConfigurationSettings.AppSettings["constring2"];
            SqlConnection conn = new SqlConnection(constring);
            conn.Open();
            return conn;
        }

        public void Page_Load(object src, EventArgs e)
        {
            // Page_Load runs before the button handlers, so conn is already open when they query.
            this.conn = this.start();
            this.noticeLabel.Text = ConfigurationSettings.AppSettings["statement"];
            if (this.CheckTasksExist() == "err")
            {
                this.conn.Close();
                base.Response.Write("站点准备中,spider未设置。");
                base.Response.End();
            }
            this.url.Visible = false;
            this.addButton.Visible = false;
            this.taskDropdown.Visible = false;
        }

        public void Page_Unload(object src, EventArgs e)
        {
            if (this.conn != null)
            {
                this.conn.Close();
            }
        }

        public string CheckTasksExist()
        {
            string sql = "select count(*) as ct from tasktable ";
            string tasid = "";
            SqlCommand comm = new SqlCommand(sql, this.conn);
            SqlDataReader dr = comm.ExecuteReader();
            int i = 0;
            while (dr.Read())
            {
                i = int.Parse(dr["ct"].ToString());
            }
            dr.Close();
            if (i == 0)
            {
                return "err";
            }
            return "ok";
        }

        /// <summary>
        /// Joins all tid values with spaces and splits them back. It then counts list rows per task
        /// and keeps the first task with the smallest count, so ties go to the earlier task; counts
        /// 5, 2, 2 pick the second.
        /// </summary>
        public string PickLeastLoadedTask()
        {
            string sql = "select tid from tasktable ";
            string tasid = "";
            SqlCommand comm = new SqlCommand(sql, this.conn);
            SqlDataReader dr = comm.ExecuteReader();
            while (dr.Read())
            {
                tasid = tasid + dr["tid"].ToString() + " ";
            }
            dr.Close();
            tasid = tasid.Trim();
            string[] tbid = tasid.Split(new char[] { ' ' });
            if (tbid.Length == 0)
            {
                return "err";
            }
            // Larger than any int count, so the first task always becomes the candidate.
            long mintotal = 99999999999999L;
            string mintask = "";
            for (int i = 0; i < tbid.Length; i++)
            {
                int tt = 0;
                sql = "select count(*) as ct from list where tid=" + tbid[i];
                comm = new SqlCommand(sql, this.conn);
                dr = comm.ExecuteReader();
                while (dr.Read())
                {
                    tt = int.Parse(dr["ct"].ToString());
                }
                dr.Close();
                if (mintotal > tt)
                {
                    mintotal = tt;
                    mintask = tbid[i];
                }
            }
            return mintask;
        }

        public void ShowAddForm(object src, CommandEventArgs e)
        {
            this.url.Visible = true;
            this.url.Text = "http://";
            this.taskDropdown.Visible = true;
            this.addButton.Visible = true;
            this.noticeLabel.Visible = false;
            this.enableButton.Visible = false;
        }

        /// <summary>
        /// Returns "yes" only when the "auth" query value exactly equals the "addpass" setting.
        /// </summary>
        public string ckuser()
        {
            string addpass = ConfigurationSettings.AppSettings["addpass"];
            if (base.Request.QueryString["auth"] == null)
            {
                return "no";
            }
            if (base.Request.QueryString["auth"] == addpass)
            {
                return "yes";
            }
            return "no";
        }

        public void add_action(object src, CommandEventArgs e)
        {
            string open = ConfigurationSettings.AppSettings["open"];
            HttpCookie cookie = base.Request.Cookies["webspider_addsite"];
            // Without auth, an existing cool-down cookie or "open" set to "no" blocks submission;
            // with auth, neither is checked.
            if (this.ckuser() == "no")
            {
                if ((cookie != null) || (open == "no"))
                {
                    this.statusLabel.Text = "登录站点暂时停止。请稍后再试";
                    this.enableButton.Visible = false;
                    return;
                }
            }
            this.statusLabel.Text = "正在操作";
            string rehot = this.url.Text.ToString();
            string retype = this.taskDropdown.SelectedValue.ToString();
            try
            {
                this.submittedAt = DateTime.Now;
            }
            catch (Exception)
            {
                this.statusLabel.Text = "出错,请稍后再进行。";
                this.conn.Close();
                return;
            }
            // The task is chosen before the duplicate check, so it is computed even for URLs that
            // turn out to be listed already.
            string tid = this.PickLeastLoadedTask();
            SqlCommand comm = new SqlCommand();
            comm.Connection = this.conn;
            string sql = "select count(*)as ct from list where url=@url";
            comm.CommandText = sql;
            comm.Parameters.AddWithValue("@url", rehot);
            SqlDataReader dr = comm.ExecuteReader();
            string total = "";
            while (dr.Read())
            {
                total = dr["ct"].ToString();
            }
            dr.Close();
            if (total != "0")
            {
                this.statusLabel.Text = "您的网站已添加入本程序的搜索序列";
                this.conn.Close();
            }
            else
            {
                // comm still carries @url from the duplicate check, so only @le needs adding.
                sql = "insert into list (url,tid,le) values(@url," + tid + ",@le)";
                comm.CommandText = sql;
                comm.Parameters.AddWithValue("@le", retype);
                comm.ExecuteNonQuery();
                this.url.Enabled = false;
                this.addButton.Enabled = false;
                this.statusLabel.Text = "您的网站已添加入本程序的搜索序列。<br>本程序为自动化搜索程序，不能保证您的网站能被正确收录，程序将按照收录标准在一定时间内进行搜索。(" + tid + ")";
                this.conn.Close();
                // The cool-down cookie is set only after a successful insert, so resubmitting a
                // listed URL does not start it.
                this.addcookies();
            }
        }
    }
}
