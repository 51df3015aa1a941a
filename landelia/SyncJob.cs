namespace landelia
{
    using System;
    using System.Collections;
    using System.Configuration;
    using System.Data.SqlClient;
    using System.Threading;

    // The spider: mono spider.exe <tid>. While its tasktable row says 'b' it crawls the URLs of its list
    // into its table with PageCrawler; at 's' it waits.
    public class SyncJob
    {
        public static string Category;
        public static string RecordKey;
        public static string SecondaryKey;
        public static string ThirdKey;
        public static string BatchName;
        public static string FinalizeCommand;
        public static string ProcedureName;
        public static string LookupTableName;
        public static int RetryLimit;
        public static int FallbackLimit;
        public static int[] WorkerResults;

        public static void Main(string[] args)
        {
            string tid = args[0];
            string constring = ConfigurationSettings.AppSettings["constring2"];
            RetryLimit = int.Parse(ConfigurationSettings.AppSettings["timeout"]);
            FallbackLimit = int.Parse(ConfigurationSettings.AppSettings["maxpages"]);
            LookupTableName = ConfigurationSettings.AppSettings["skippath"];
            int wait = int.Parse(ConfigurationSettings.AppSettings["wait"]);
            while (true)
            {
                SqlConnection conn = new SqlConnection(constring);
                conn.Open();
                SqlCommand comm = new SqlCommand("select * from tasktable where tid=@tid", conn);
                comm.Parameters.AddWithValue("@tid", tid);
                SqlDataReader dr = comm.ExecuteReader();
                string state = "";
                while (dr.Read())
                {
                    state = dr["comm"].ToString();
                    Category = dr["host"].ToString();
                    RecordKey = dr["db"].ToString();
                    SecondaryKey = dr["username"].ToString();
                    ThirdKey = dr["pass"].ToString();
                    BatchName = dr["tb"].ToString();
                    FinalizeCommand = dr["ismain"].ToString();
                }
                dr.Close();
                if (state == "b")
                {
                    comm.CommandText = "select tablename from datatable where host=@host and db=@db";
                    comm.Parameters.AddWithValue("@host", Category);
                    comm.Parameters.AddWithValue("@db", RecordKey);
                    dr = comm.ExecuteReader();
                    ProcedureName = "";
                    while (dr.Read())
                    {
                        ProcedureName = ProcedureName + (ProcedureName == "" ? "" : "?") + dr["tablename"].ToString();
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
                    conn.Close();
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
                    comm.CommandText = "update datatable set tot=tot+@tot where tablename=@tb and host=@host and db=@db";
                    comm.Parameters.AddWithValue("@tot", tot.ToString());
                    comm.Parameters.AddWithValue("@tb", BatchName);
                    comm.ExecuteNonQuery();
                    Console.WriteLine("spider " + tid + " 本轮保存 " + tot + " 页");
                }
                conn.Close();
                Thread.Sleep(wait * 1000);
            }
        }
    }
}
