/*
 * Runs one spider process in an endless loop. Each round it reads the task row for its tid, and
 * only when that row's state is "b" does it do more: it loads the table names for the row's host
 * and database, loads its list of URLs with their levels, and crawls them one by one with
 * PageCrawler. It then adds the round's page total to datatable. The public static fields hold the
 * current round's task settings and per-URL results while the crawl runs. Every round ends with a
 * sleep of the configured number of seconds, whatever the state.
 */
namespace landelia
{
    using System;
    using System.Collections;
    using System.Configuration;
    using System.Data.SqlClient;
    using System.Threading;

    // The spider: mono spider.exe <tid>. While its tasktable row says 'b' it crawls the URLs of its list
    // into its table with PageCrawler; at 's' it waits.
    public class Spider
    {
        public static string Host;
        public static string Database;
        public static string UserName;
        public static string Password;
        public static string TableName;
        public static string IsMain;
        public static string TableNames;
        public static string SkipPaths;
        public static int Timeout;
        public static int MaxPages;
        public static int[] WorkerResults;

        public static void Main(string[] args)
        {
            string tid = args[0];
            string constring = ConfigurationSettings.AppSettings["constring2"];
            // Timeout, MaxPages and SkipPaths are read once at start-up, so a change to the config
            // needs a restart. A missing or non-numeric timeout, maxpages or wait ends the process
            // here with an exception.
            Timeout = int.Parse(ConfigurationSettings.AppSettings["timeout"]);
            MaxPages = int.Parse(ConfigurationSettings.AppSettings["maxpages"]);
            SkipPaths = ConfigurationSettings.AppSettings["skippath"];
            int wait = int.Parse(ConfigurationSettings.AppSettings["wait"]);
            while (true)
            {
                // A fresh connection is made each round. Database errors are not caught anywhere
                // in the loop, so any one of them ends the process.
                SqlConnection conn = new SqlConnection(constring);
                conn.Open();
                SqlCommand comm = new SqlCommand("select * from tasktable where tid=@tid", conn);
                comm.Parameters.AddWithValue("@tid", tid);
                SqlDataReader dr = comm.ExecuteReader();
                string state = "";
                // If several rows share the tid, the values of the last row read win. With no row,
                // state stays empty and the round only sleeps.
                while (dr.Read())
                {
                    state = dr["comm"].ToString();
                    Host = dr["host"].ToString();
                    Database = dr["db"].ToString();
                    UserName = dr["username"].ToString();
                    Password = dr["pass"].ToString();
                    TableName = dr["tb"].ToString();
                    IsMain = dr["ismain"].ToString();
                }
                dr.Close();
                if (state == "b")
                {
                    // The same command is reused, so @tid stays bound and each new parameter is
                    // added to it. The list query below still depends on @tid, and the final
                    // update still depends on the @host and @db added here.
                    comm.CommandText = "select tablename from datatable where host=@host and db=@db";
                    comm.Parameters.AddWithValue("@host", Host);
                    comm.Parameters.AddWithValue("@db", Database);
                    dr = comm.ExecuteReader();
                    TableNames = "";
                    while (dr.Read())
                    {
                        // Names are joined with '?': rows a, b and c give "a?b?c". With no rows,
                        // TableNames stays "".
                        TableNames = TableNames + (TableNames == "" ? "" : "?") + dr["tablename"].ToString();
                    }
                    dr.Close();
                    comm.CommandText = "select url,le from list where tid=@tid";
                    dr = comm.ExecuteReader();
                    ArrayList urls = new ArrayList();
                    ArrayList levels = new ArrayList();
                    while (dr.Read())
                    {
                        urls.Add(dr["url"].ToString());
                        levels.Add(int.Parse(dr["le"].ToString()));
                    }
                    dr.Close();
                    // The connection stays closed for the whole crawl and is reopened afterwards
                    // with the same command object.
                    conn.Close();
                    // There is one slot per URL, all starting at 0. The index i handed to
                    // PageCrawler is the slot summed below, so a crawl that throws still adds
                    // whatever its slot holds, or 0 if nothing was written.
                    WorkerResults = new int[urls.Count];
                    int tot = 0;
                    for (int i = 0; i < urls.Count; i++)
                    {
                        try
                        {
                            new PageCrawler((string)urls[i], (int)levels[i], i).Crawl();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("spider " + tid + " 抓取失败 " + urls[i] + " : " + ex.Message);
                        }
                        tot += WorkerResults[i];
                    }
                    conn.Open();
                    // tot is added to the stored count rather than replacing it, so the count
                    // grows across rounds. With no URLs, tot is 0 and the count stays the same.
                    comm.CommandText = "update datatable set tot=tot+@tot where tablename=@tb and host=@host and db=@db";
                    comm.Parameters.AddWithValue("@tot", tot.ToString());
                    comm.Parameters.AddWithValue("@tb", TableName);
                    comm.ExecuteNonQuery();
                    Console.WriteLine("spider " + tid + " 本轮保存 " + tot + " 页");
                }
                conn.Close();
                Thread.Sleep(wait * 1000);
            }
        }
    }
}
