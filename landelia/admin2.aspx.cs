/*
 * Administers a registry of full-text data tables (the datatable table) and the spider tasks
 * attached to them (the tasktable table), both kept in the database named by the "constring2" app
 * setting. Page_Load checks the login cookie, hides every editing control, and then shows either
 * the spider action list (dp1/bt1) or the table action list (dp2/bt3), depending on the "action"
 * query parameter. The "id" and "mode" query parameters, read by getid and getmode, carry the
 * selected table or spider and its current mode, and list() writes both into its links. Each
 * handler acts on that selection, stores a status text in ms, and rebuilds the tree HTML in ls
 * through list(). Several handlers read a table's stored host, database and credentials, and then
 * open a second connection to run DDL or full-text commands on that remote database.
 */
namespace landelia {
    #region 使用命名空间

    using System;
	using System.IO;
    using System.Configuration;
    using System.Data.SqlClient;
    using System.Web;
    using System.Web.Security;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;

    #endregion

	/// <summary>
	/// admin2 的摘要说明。
	/// </summary>
	public class admin2 : System.Web.UI.Page {

        #region  定义变量

        /// <summary>
        /// dp1 holds the spider actions that bt_tid_1 interprets ("0" move, "1" stop, "2" start,
        /// "3" delete, "4" demote, "5" promote). dp2 holds the table actions that bt_tb_1
        /// interprets.
        /// </summary>
        public System.Web.UI.WebControls.DropDownList dp1;
		public System.Web.UI.WebControls.DropDownList dp2;
		public System.Web.UI.WebControls.Button bt1;
		public System.Web.UI.WebControls.Button bt2;
		public System.Web.UI.WebControls.Button bt3;
		public System.Web.UI.WebControls.Button bt4;
		public System.Web.UI.WebControls.Button bt5;
		public System.Web.UI.WebControls.Button bt7;
		public System.Web.UI.WebControls.Button bt8;
		public System.Web.UI.WebControls.Button bt9;
		public System.Web.UI.WebControls.Button bt10;
		public System.Web.UI.WebControls.Button bt11;
		/// <summary>
		/// tb1 takes the destination table id for a spider move. tb2 takes a pipe-separated spec
		/// that bt_tb_2 (three fields) or bt_tb_3 (seven fields) splits on '|'.
		/// </summary>
		public System.Web.UI.WebControls.TextBox tb1;
		public System.Web.UI.WebControls.TextBox tb2;
		/// <summary>
		/// Receives the contents of build_d.txt. bt_tb_3 appends it right after the CREATE DATABASE
		/// statement.
		/// </summary>
		public System.Web.UI.WebControls.TextBox file;
		/// <summary>
		/// tableorder and tableid feed in_2, which writes the ord value for the given datatable id.
		/// </summary>
		public System.Web.UI.WebControls.TextBox tableorder;
		public System.Web.UI.WebControls.TextBox tableid;

		/// <summary>
		/// ltot is stored into datatable.ltot by bt_tb_10. mainspider takes the tid of the spider
		/// to be made main for the table.
		/// </summary>
		public System.Web.UI.WebControls.TextBox ltot;
		public System.Web.UI.WebControls.TextBox mainspider;
		/// <summary>
		/// Supplies the tid of the new tasktable row that bt_tb_11 inserts.
		/// </summary>
		public System.Web.UI.WebControls.TextBox spiderid;

		
		public System.Web.UI.WebControls.Label lb1;
		/// <summary>
		/// Status text that every handler overwrites. It stays "..." when no handler sets it.
		/// </summary>
		public string ms="...";
		/// <summary>
		/// ls holds the host/database/table/spider tree from list(), ls2 the record-count table
		/// from st_1, and ls3 the order table from lss().
		/// </summary>
		public string ls,ls2,ls3;

		private string [] tbid,tb;
		private string [] constring;

        #endregion

        #region “接口”定义
        
		/// <summary>
		/// Applies the spider action chosen in dp1 to the spider whose tid arrives as the "id"
		/// query parameter. Every database action opens its own connection to "constring2", runs
		/// one parameterised statement, and rebuilds ls so the tree shows the new state.
		/// </summary>
		public void  bt_tid_1( object src, System.Web.UI.WebControls.CommandEventArgs e) 
        {
			
			// The dropdown is locked while the action runs. Page_Load re-enables it on each
			// request.
			this.dp1.Enabled=false;
			// Built before any change so the tree is present even for mode "0", which only shows
			// the move controls.
			ls=list();
			
			string mode=dp1.SelectedValue;
			
			if (mode=="0") 
			{
				// getmode returns the spider's ismain value, because list() writes ismain into the
				// mode parameter of every spider link. bt_tid_2 runs the same main check again
				// when the move is confirmed.
				if (getmode()=="main"){
					ms="无法移动主spider";
					bt2.Enabled=false;
					tb1.Visible=false;
				}
				
				// Shows the destination id box and the confirm button, and hides the original
				// submit button, so the next postback goes to bt_tid_2.
				tb1.Visible=true;
				bt2.Visible=true;
                bt1.Visible = false;
            }
			if (mode=="1") {
				try {
				string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
				SqlConnection myConnection=new SqlConnection(tconstring);
				myConnection.Open();
				SqlCommand myCommand=new SqlCommand();
				myCommand.Connection=myConnection;
				// list() shows st.gif only when comm is 'b', so 's' puts the stop icon next to
				// this spider.
				string sql="update tasktable set comm='s' where tid=@tid";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@tid",getid());
				myCommand.ExecuteNonQuery();
				myConnection.Close();
				ms="停止成功";
				} catch(Exception ex) {
					ms="操作失败 :"+ex.Message;
				}
				ls=list();
			}
			if (mode=="4") {
				try {
				string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
				SqlConnection myConnection=new SqlConnection(tconstring);
				myConnection.Open();
				SqlCommand myCommand=new SqlCommand();
				myCommand.Connection=myConnection;
				// 'norm' is the value that list() prints for a non-main spider and that bt_tb_1
				// mode "8" assigns to all spiders of a table.
				string sql="update tasktable set ismain='norm' where tid=@tid";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@tid",getid());
				myCommand.ExecuteNonQuery();
				myConnection.Close();
				ms="设置成功";
				} catch(Exception ex) {
					ms="操作失败 :"+ex.Message;
				}
				ls=list();
			}
			if (mode=="5") {
				try {
				string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
				SqlConnection myConnection=new SqlConnection(tconstring);
				myConnection.Open();
				SqlCommand myCommand=new SqlCommand();
				myCommand.Connection=myConnection;
				// Marks this spider as main. The code sets 'main' here without touching other
				// spiders of the same table.
				string sql="update tasktable set ismain='main' where tid=@tid";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@tid",getid());
				myCommand.ExecuteNonQuery();
				myConnection.Close();
				ms="设置成功";
				} catch(Exception ex) {
					ms="操作失败 :"+ex.Message;
				}
				ls=list();
			}
			if (mode=="2") {
				try {
				string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
				SqlConnection myConnection=new SqlConnection(tconstring);
				myConnection.Open();
				SqlCommand myCommand=new SqlCommand();
				myCommand.Connection=myConnection;
				// 'b' is the only comm value that list() renders with the running icon.
				string sql="update tasktable set comm='b' where tid=@tid";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@tid",getid());
				myCommand.ExecuteNonQuery();
				myConnection.Close();
				ms="启动成功";
				} catch(Exception ex) {
					ms="操作失败 :"+ex.Message;
				}
				ls=list();
			}
			if (mode=="3") {
				// A spider whose link carried mode=main is refused; any other value, including a
				// missing parameter, goes on to the delete.
				if (getmode()=="main") ms="无法删除主spider";
				else {
				try {
				string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
				SqlConnection myConnection=new SqlConnection(tconstring);
				myConnection.Open();
				SqlCommand myCommand=new SqlCommand();
				myCommand.Connection=myConnection;
				string sql="delete tasktable where tid=@tid";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@tid",getid());
				myCommand.ExecuteNonQuery();
				myConnection.Close();
				ms="删除成功";
				} catch(Exception ex) {
					ms="操作失败 :"+ex.Message;
				}
				ls=list();
				}
			}			
		}
        /// <summary>
        /// bt_tb_11
        /// </summary>
        /// <param name="src"></param>
        /// <param name="e"></param>
		public void  bt_tb_11( object src, System.Web.UI.WebControls.CommandEventArgs e) {
			
			// Adds a spider to the selected table. It copies the table's tablename, host, db,
			// username and pass from its datatable row into a new tasktable row, using the tid
			// typed into spiderid. When no datatable row matches, the five fields stay empty
			// strings and the insert still runs with them.
			try {
				string tablename="";
				string host="";
				string username="";
				string password="";
				string db="";
				string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
				SqlConnection myConnection=new SqlConnection(tconstring);
				myConnection.Open();
				SqlDataReader MyDataReader;
				SqlCommand myCommand=new SqlCommand();
				myCommand.Connection=myConnection;
				string sql="select * from datatable where id=@id";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@id",getid());
				MyDataReader=myCommand.ExecuteReader();

				// At most one row is expected. If several matched, the last one read would win.
				while (MyDataReader.Read()) {
					tablename=MyDataReader["tablename"].ToString();
					host=MyDataReader["host"].ToString();
					username=MyDataReader["username"].ToString();
					password=MyDataReader["pass"].ToString();
					db=MyDataReader["db"].ToString();
				}

				// The reader has to be closed before the same connection can run the following
				// insert.
				MyDataReader.Close();

				string tid=spiderid.Text;
				// comm is fixed to 's', so a new spider starts in the stopped state.
				sql="insert into tasktable (tid,host,db,username,pass,tb,comm) values(@tid,@host,@db,@username,@pass,@tb,'s')";
				myCommand.CommandText=sql;
				// Drops the @id parameter from the lookup so that only the insert's own parameters
				// stay bound.
				myCommand.Parameters.Clear();
				myCommand.Parameters.AddWithValue("@tid",tid);
				myCommand.Parameters.AddWithValue("@host",host);
				myCommand.Parameters.AddWithValue("@db",db);
				myCommand.Parameters.AddWithValue("@username",username);
				myCommand.Parameters.AddWithValue("@pass",password);
				myCommand.Parameters.AddWithValue("@tb",tablename);
				myCommand.ExecuteNonQuery();
				myConnection.Close();
				ms="添加spider成功";
			} catch(Exception ex) {
				ms="操作失败 :"+ex.Message;
			}
			ls=list();
		}
        /// <summary>
        /// bt_tb_10
        /// </summary>
        /// <param name="src"></param>
        /// <param name="e"></param>
		public void  bt_tb_10( object src, System.Web.UI.WebControls.CommandEventArgs e) {
			// Switches the selected table to automatic mode. Unless the link carried mode=auto, it
			// first checks the spider tid typed into mainspider: the tid must exist and must not
			// already be main. It then marks that spider main, stores ltot and mode='auto', and
			// repoints the spider at this table's connection. If the table is already in auto
			// mode, only the datatable update runs.
			string tid=mainspider.Text;
			
			// The connection is opened outside the try block, so a failure to open it is not
			// caught by this handler's catch.
			string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
			SqlConnection myConnection=new SqlConnection(tconstring);
			myConnection.Open();
			try {
			SqlCommand myCommand=new SqlCommand();
			myCommand.Connection=myConnection;
			SqlDataReader MyDataReader;
			string sql="";
			
			//当不是自动模式时，验证spider id是否为主spider id
			if (getmode()!="auto") {
				sql="select ismain from tasktable where tid=@tid";
				myCommand.CommandText=sql;
				// @tid stays in the parameter collection for the whole method. The later ismain
				// update and the final tasktable update reuse it, as well as @id and @ltot, since
				// the collection is never cleared.
				myCommand.Parameters.AddWithValue("@tid",tid);
				MyDataReader=myCommand.ExecuteReader();

				string ismain="";
				int temptot=0;
				// temptot counts the matching rows. Zero means no spider has this tid, and the
				// method returns before anything is written.
				while (MyDataReader.Read()) {
					ismain=MyDataReader["ismain"].ToString();
					temptot++;
				}
				MyDataReader.Close();
			
				if (temptot==0) {
					ms="操作失败；系统中无此spider id";
					myConnection.Close();
					ls=list();
					return;
				}

				if (ismain=="main") {
					ms="操作失败；不能移动主spider，请输入其它的spider id";
					myConnection.Close();
					ls=list();
					return;
				}
				// Executed only after both checks pass, and before the datatable update, so a
				// later failure leaves this spider already marked main.
				sql="update tasktable set ismain='main' where tid=@tid";
				myCommand.CommandText=sql;
				myCommand.ExecuteNonQuery();
			}
			
			string tltot=ltot.Text;
			
			// isa='u' is the inactive state, which lss() shows without the active marker. The ltot
			// text is passed as typed and converted by SQL Server, so a non-numeric value fails
			// there and lands in the catch.
			sql="update datatable set isa='u',ltot=@ltot,mode='auto' where id=@id";
			myCommand.CommandText=sql;
			myCommand.Parameters.AddWithValue("@ltot",tltot);
			myCommand.Parameters.AddWithValue("@id",getid());
			myCommand.ExecuteNonQuery();
			
			
			
			//当不是自动模式时，设置tasktable
			if (getmode()!="auto") {
			//取出当前所对应的数据表的信息
				string tablename="";
				string host="";
				string username="";
				string password="";
				string db="";
				
				// Reuses the @id bound for the previous update, so the command text is the only
				// thing that changes.
				sql="select * from datatable where id=@id";
				myCommand.CommandText=sql;
				MyDataReader=myCommand.ExecuteReader();

				while (MyDataReader.Read()) {
					tablename=MyDataReader["tablename"].ToString();
					host=MyDataReader["host"].ToString();
					username=MyDataReader["username"].ToString();
					password=MyDataReader["pass"].ToString();
					db=MyDataReader["db"].ToString();
				}

				MyDataReader.Close();

				//设置tasktable
				
				sql="update  tasktable  set host=@host,db=@db,username=@username,pass=@pass,tb=@tb  where tid =@tid";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@host",host);
				myCommand.Parameters.AddWithValue("@db",db);
				myCommand.Parameters.AddWithValue("@username",username);
				myCommand.Parameters.AddWithValue("@pass",password);
				myCommand.Parameters.AddWithValue("@tb",tablename);
				myCommand.ExecuteNonQuery();
			
			}
			myConnection.Close();
			} catch(Exception ex) {
				ms="操作失败 :"+ex.Message;
				myConnection.Close();
			}
			ls=list();
		}
        /// <summary>
        /// bt_tb_1
        /// </summary>
        /// <param name="src"></param>
        /// <param name="e"></param>
		public void  bt_tb_1( object src, System.Web.UI.WebControls.CommandEventArgs e) {
			
			// Carries out the table action selected in dp2 for the datatable id passed in the
			// query string. Actions that finish at once re-enable dp2 and rebuild ls. Actions that
			// open a form ("1", "5", "7") leave dp2 locked and hide bt3, so the next postback goes
			// to that form's button.
			this.dp2.Enabled=false;
		
			string mode=dp2.SelectedValue;

			// Mode "0" reads the table's connection, stamps lastfill with the server time in the
			// registry, and then starts an incremental full-text population on the remote
			// database.
			if (mode=="0") {
				try {
				string tablename="";
				string host="";
				string username="";
				string password="";
				string db="";
				string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
				SqlConnection myConnection=new SqlConnection(tconstring);
				myConnection.Open();
				SqlCommand myCommand=new SqlCommand();
				myCommand.Connection=myConnection;
				SqlDataReader MyDataReader;
				string sql="select * from datatable where id=@id";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@id",getid());
				MyDataReader=myCommand.ExecuteReader();

				while (MyDataReader.Read()) {
					tablename=MyDataReader["tablename"].ToString();
					host=MyDataReader["host"].ToString();
					username=MyDataReader["username"].ToString();
					password=MyDataReader["pass"].ToString();
					db=MyDataReader["db"].ToString();
				}

				MyDataReader.Close();


				// Reuses the @id parameter still bound from the lookup above.
				sql="update datatable set lastfill=getdate() where id =@id";
				myCommand.CommandText=sql;
				myCommand.ExecuteNonQuery();
				myConnection.Close();

				// The connection string is built from the stored fields. For example, host h, db
				// d, user u and password p give "Data Source=h;Initial Catalog=d;User
				// Id=u;Password=p;".
				string connectionString="Data Source="+host+";Initial Catalog="+db+";User Id="+username+";Password="+password+";";
				
				myConnection=new SqlConnection(connectionString);
				myConnection.Open();
				// sp_fulltext_table with 'start_incremental' asks SQL Server to start an
				// incremental population of the table's full-text index. The table name is passed
				// schema-qualified as [dbo].tablename.
				sql="exec sp_fulltext_table @tabname, N'start_incremental'";
				myCommand.Connection=myConnection;
				myCommand.CommandText=sql;
				// Clears the @id parameter left over from the registry commands before binding the
				// table name for the remote call.
				myCommand.Parameters.Clear();
				myCommand.Parameters.AddWithValue("@tabname","[dbo]."+tablename);
				myCommand.ExecuteNonQuery();
				myConnection.Close();
				ms="启动表"+tablename+"增量填充成功";
				} catch(Exception ex) {
					ms="操作失败 :"+ex.Message;
				}
				ls=list();
				this.dp2.Enabled=true;
			}
			if (mode=="1") {
				// Mode "1" opens the form for adding another table to this table's database. tb2
				// is prefilled with a three-field pipe-separated template (table name, full-text
				// catalog name, catalog path), which bt_tb_2 later splits.
				this.bt4.Visible=true;
				
				this.tb2.Text="表名|全文目录名|全文目录路径";
				this.tb2.Visible=true;
				this.bt3.Visible=false;
				ls=list();
			}
			// Mode "5" prepares the new-database form: a seven-field template in tb2 and the text
			// of build_d.txt in the file box. bt_tb_4 repeats the same steps.
			if (mode=="5") {
				this.bt4.Visible=false;
				this.bt5.Visible=true;
				this.file.Visible=true;
				this.tb2.Text="主机名|用户名|数据库名|密码|表名|全文目录名|全文目录路径";

			
				try {
					// build_d.txt is looked up in the page's own folder.
					using (StreamReader reader=new StreamReader(Server.MapPath(".")+"\\build_d.txt")) {
						this.file.Text= reader.ReadToEnd();
					}
						

				} catch(Exception ex) {	
					// On a read error the message goes straight into the response, and the method
					// returns before tb2 is shown and before ls is rebuilt.
					Response.Write(ex.Message);
					return;
				}
				this.tb2.Visible=true;
				this.bt3.Visible=false;
				ls=list();
			}
			if (mode=="3") {
				try {
				string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
				SqlConnection myConnection=new SqlConnection(tconstring);
				
				myConnection.Open();
				SqlCommand myCommand=new SqlCommand();
				myCommand.Connection=myConnection;
				
				// Mode "3" sets isa to 'u'. lss() then lists the table without the active marker,
				// and list() drops the yes.gif icon.
				string sql="update datatable set isa='u' where id=@id";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@id",getid());
				myCommand.ExecuteNonQuery();
				myConnection.Close();
				ms="灭活表id:"+getid()+"成功";
				} catch(Exception ex) {
					ms="操作失败 :"+ex.Message;
				}
				ls=list();
				this.dp2.Enabled=true;
			}
			// Mode "8" returns the table to manual mode. It sets mode='manu' and then demotes
			// every spider whose tb, db and host match this table to 'norm'.
			if (mode=="8") {
				try {
				string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
				SqlConnection myConnection=new SqlConnection(tconstring);
				myConnection.Open();
				SqlCommand myCommand=new SqlCommand();
				myCommand.Connection=myConnection;
				
				string sql="update datatable set mode='manu' where id=@id";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@id",getid());
				myCommand.ExecuteNonQuery();
				
				string tablename="";
				string host="";
				string username="";
				string password="";
				string db="";
				
				myCommand.Connection=myConnection;
				// The same command and its @id parameter are reused after the update to read the
				// table's connection fields.
				sql="select * from datatable where id=@id";
				myCommand.CommandText=sql;
				SqlDataReader MyDataReader;
				MyDataReader=myCommand.ExecuteReader();

				while (MyDataReader.Read()) {
					tablename=MyDataReader["tablename"].ToString();
					host=MyDataReader["host"].ToString();
					username=MyDataReader["username"].ToString();
					password=MyDataReader["pass"].ToString();
					db=MyDataReader["db"].ToString();
				}

				MyDataReader.Close();

				// Matches spiders on table name, database and host only. The tree join in list()
				// also compares username.
				sql="update  tasktable  set  ismain='norm'  where tb=@tb and db=@db and host=@host";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@tb",tablename);
				myCommand.Parameters.AddWithValue("@db",db);
				myCommand.Parameters.AddWithValue("@host",host);
				myCommand.ExecuteNonQuery();
				ms="设置表id:"+getid()+"手动成功,<font color=red>请重新点击该表再进行操作</font>";
				myConnection.Close();
				} catch(Exception ex) {
					ms="操作失败 :"+ex.Message;
				}
				ls=list();
				this.dp2.Enabled=true;
			}

			// Mode "7" opens the auto-mode form handled by bt_tb_10. In auto mode the spider id
			// box stays hidden, because bt_tb_10 skips the spider checks when mode is "auto".
			if (mode=="7") {
				this.bt3.Visible=false;
				
				this.bt10.Visible=true;
				this.ltot.Visible=true;
				this.mainspider.Visible=true;
				this.ltot.Text="最大记录数";
				this.mainspider.Text="id";
				if (getmode()=="auto") this.mainspider.Visible=false;
				ls=list();
			}	
			// Mode "6" deletes the table. It reads the table's connection, refuses while any
			// tasktable row still points at the same tb, db and host, and then removes the
			// registry row before dropping the physical table on the remote server.
			if (mode=="6") {
				
				try {
				
				string tablename="";
				string host="";
				string username="";
				string password="";
				string db="";
				
				string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
				SqlConnection myConnection=new SqlConnection(tconstring);
				myConnection.Open();
				SqlCommand myCommand=new SqlCommand();
				myCommand.Connection=myConnection;
				string sql="select * from datatable where id=@id";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@id",getid());
				SqlDataReader MyDataReader;
				MyDataReader=myCommand.ExecuteReader();

				while (MyDataReader.Read()) {
					tablename=MyDataReader["tablename"].ToString();
					host=MyDataReader["host"].ToString();
					username=MyDataReader["username"].ToString();
					password=MyDataReader["pass"].ToString();
					db=MyDataReader["db"].ToString();
				}

				MyDataReader.Close();

				
				sql="select count(*) as ct from  tasktable  where tb=@tb and db=@db and host=@host";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@tb",tablename);
				myCommand.Parameters.AddWithValue("@db",db);
				myCommand.Parameters.AddWithValue("@host",host);
				MyDataReader=myCommand.ExecuteReader();

				int temptot=0;
				while (MyDataReader.Read()) {
					// count(*) always yields exactly one row, so temptot ends up holding the
					// number of attached spiders.
					temptot=int.Parse(MyDataReader["ct"].ToString());
				}

				MyDataReader.Close();

				if (temptot!=0) {
					ms="请移动本数据表下面的spider,或者删除它后再删除本数据表";
					myConnection.Close();
					ls=list();
					return;
				}

				
				// The @id parameter bound for the lookup is still present here. The registry row
				// is deleted before the remote DROP runs, so if the drop fails, the row is already
				// gone.
				sql="delete datatable where id=@id";
				myCommand.CommandText=sql;
				myCommand.ExecuteNonQuery();
				myConnection.Close();



				string connectionString="Data Source="+host+";Initial Catalog="+db+";User Id="+username+";Password="+password+";";
				
				myConnection=new SqlConnection(connectionString);
				myConnection.Open();
				// The table name is concatenated into the statement text, because DROP TABLE
				// cannot take the name as a parameter.
				sql="drop "+" table "+tablename;
				myCommand.Connection=myConnection;
				myCommand.CommandText=sql;
				myCommand.Parameters.Clear();
				myCommand.ExecuteNonQuery();
				myConnection.Close();
				ms="删除"+tablename+"成功";
				} catch(Exception ex) {
					ms="操作失败 :"+ex.Message;
				}
				ls=list();
			}

			// Mode "4" activates the table by setting isa='a'. Tables whose link carried mode=auto
			// are refused before any database work.
			if (mode=="4") {
				if (getmode()=="auto") {
					ms="无法激活设置为“自动”模式的数据表";
					ls=list();
					return;
				}
				try {
				string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
				SqlConnection myConnection=new SqlConnection(tconstring);
				myConnection.Open();
				SqlCommand myCommand=new SqlCommand();
				myCommand.Connection=myConnection;
				string sql="update datatable set isa='a' where id=@id";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@id",getid());
				myCommand.ExecuteNonQuery();
				myConnection.Close();
				ms="激活表id:"+getid()+"成功";
				} catch(Exception ex) {
					ms="操作失败 :"+ex.Message;
				}
				ls=list();
				this.dp2.Enabled=true;
			}
			// Mode "2" shows the spider id box and bt11 for bt_tb_11, and re-enables dp2 at once.
			if (mode=="2") {
				this.bt3.Visible=false;
				this.spiderid.Visible=true;
				this.bt11.Visible=true;
				this.spiderid.Text="id";
				ls=list();
				this.dp2.Enabled=true;
			}
		}

		/// <summary>
		/// Returns the "mode" query value, which is the table's mode for table links and the
		/// spider's ismain for spider links. It is null when absent, and then every comparison with
		/// "main" or "auto" is false.
		/// </summary>
		public string getmode() {
			string tempid=Request.QueryString["mode"];
			return(tempid);
		}
        /// <summary>
        /// bt_tb_4
        /// </summary>
        /// <param name="src"></param>
        /// <param name="e"></param>
		public void  bt_tb_4( object src, System.Web.UI.WebControls.CommandEventArgs e) {
			// Shows the new-database form. It puts the seven-field template into tb2 and loads
			// build_d.txt into the file box for bt_tb_3 to run. These are the same steps as dp2
			// mode "5".
			this.dp2.Enabled=false;
			this.bt4.Visible=false;
			this.bt5.Visible=true;
			this.file.Visible=true;
			this.tb2.Text="主机名|用户名|数据库名|密码|表名|全文目录名|全文目录路径";
			
			try {
				using (StreamReader reader=new StreamReader(Server.MapPath(".")+"\\build_d.txt")) {
						
						this.file.Text= reader.ReadToEnd();
						
				}
			} catch(Exception ex) {	
				Response.Write(ex.Message);
				return;
			}
			this.tb2.Visible=true;
			this.bt3.Visible=false;
			ls=list();
		}

        /// <summary>
        /// 数据表列表
        /// </summary>
        /// <returns></returns>
		public string lss() {
			// Builds an HTML table of all datatable rows, highest ord first, with the id, the name
			// and the ord value. Each id carries a tooltip built from the host, db, username, pass
			// and dt columns. Any exception replaces the whole result with a short failure string,
			// and unlike list() it leaves ms untouched.
			string tls="";
			try {
				tls+="<table width=100%><tr bgcolor=#dddddd><td>数据表id</td><td>表名</td><td>order</td></tr>";

				string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
				SqlConnection myConnection=new SqlConnection(tconstring);
				myConnection.Open();
				SqlDataReader MyDataReader;
				SqlCommand myCommand=new SqlCommand();
				myCommand.Connection=myConnection;
				string sql="select * from datatable order by ord desc";
				myCommand.CommandText=sql;
				MyDataReader=myCommand.ExecuteReader();

				while (MyDataReader.Read()) {
					string ismain=MyDataReader["isa"].ToString();

					tls+="<tr>";
                    
                    tls+="<td><a title='主机名:"+MyDataReader["host"].ToString()+"数据库名:"+MyDataReader["db"].ToString()+"\n用户名:"+MyDataReader["username"].ToString()+"密码:"+MyDataReader["pass"].ToString()+"\n创建日期"+MyDataReader["dt"].ToString()+"'>"+MyDataReader["id"].ToString()+"</a></td>";

					// Only isa exactly "u" counts as inactive. Any other value, including an empty
					// one, gets the red active marker.
					if (ismain=="u") {
						tls+="<td>"+MyDataReader["tablename"].ToString()+"</td>";
					} else {
						tls+="<td>"+MyDataReader["tablename"].ToString()+"<B><font  color=red>[活动]</font></b></td>";
					}

					tls+="<td>"+MyDataReader["ord"].ToString()+"</td>";
					tls+="</tr>";
				}

				MyDataReader.Close();
				myConnection.Close();
				tls+="</table>";
			} catch(Exception ex) {
				tls="操作失败<br>";
			}
			return(tls);
		}

        #endregion

        #region btn event

        /// <summary>
        /// 点击“设置table order”
        /// </summary>
        /// <param name="src"></param>
        /// <param name="e"></param>
		public void  in_1( object src, System.Web.UI.WebControls.CommandEventArgs e) 
        {
			// Opens the table-order form and fills ls3 so the current ord values appear next to
			// it. ls is built twice here, and the second build gives the same result.
			ls=list();
			this.bt8.Visible=true;
			this.lb1.Text="号表order值设置为";
			this.lb1.Visible=true;
			this.tableorder.Visible=true;
			this.tableid.Visible=true;
			ls=list();

			ls3=lss();
		}
        /// <summary>
        /// 确定设置按钮
        /// </summary>
        /// <param name="src"></param>
        /// <param name="e"></param>
		public void  in_2( object src, System.Web.UI.WebControls.CommandEventArgs e) 
        {
			// Writes the typed ord value to the datatable row whose id was typed into tableid.
			// Both values are sent as strings and converted by SQL Server, so an id that matches
			// nothing updates no row and still reports success.
			try {
				string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
				SqlConnection myConnection=new SqlConnection(tconstring);
				myConnection.Open();
				SqlCommand myCommand=new SqlCommand();
				myCommand.Connection=myConnection;

				string sql="update datatable set ord=@ord where id=@id";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@ord",this.tableorder.Text);
				myCommand.Parameters.AddWithValue("@id",this.tableid.Text);
				myCommand.ExecuteNonQuery();
				myConnection.Close();
				ms="设置成功";
			} catch(Exception ex) {
				ms="操作失败 :"+ex.Message;
			}
			// The order table is rebuilt after the update so it shows the new ord.
			ls3=lss();
			ls=list();
		}
        /// <summary>
        /// 点击“统计mssql数据表列表”
        /// </summary>
        /// <param name="src"></param>
        /// <param name="e"></param>
		public void  st_1( object src, System.Web.UI.WebControls.CommandEventArgs e) {
			// Fills ls2 with every table's id, name and tot column, newest id first. It only reads
			// data, but it reports the same success text as the setting actions.
			ls=list();
			try {
				string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
				SqlConnection myConnection=new SqlConnection(tconstring);
				myConnection.Open();
				SqlCommand myCommand=new SqlCommand();
				myCommand.Connection=myConnection;
				SqlDataReader MyDataReader;
				string sql="select * from datatable order by id desc";
				myCommand.CommandText=sql;
				MyDataReader=myCommand.ExecuteReader();
				ls2="<table width=100% ><tr bgcolor=#dddddd><td>id</td><td>表名</td><td>记录数</td></tr>";

				while (MyDataReader.Read()) {
					ls2+="<tr><td>"+MyDataReader["id"].ToString()+"</td><td>"+MyDataReader["tablename"].ToString()+"</td><td>"+MyDataReader["tot"].ToString()+"</td></tr>";
				}
				MyDataReader.Close();
				ls2+="</table>";
				myConnection.Close();
				ms="设置成功";
			} catch(Exception ex) {
				ms="操作失败 :"+ex.Message;
			}
		}
		/// <summary>
        /// bt_tb_3
        /// </summary>
        /// <param name="src"></param>
        /// <param name="e"></param>
		public void  bt_tb_3( object src, System.Web.UI.WebControls.CommandEventArgs e) {
			// Creates a new database and a table in it from the seven-field spec in tb2, in the
			// order host|user|db|password|table|catalog name|catalog path. It then registers the
			// table in datatable. With fewer than seven fields, the indexing throws and the catch
			// reports the failure before anything runs.
			try {
				string constring=this.tb2.Text;
				char [] sep={'|'};
				string [] SplitStr=constring.Split(sep);
				
				
				//先创建数据库

				SqlConnection myConnection;
				SqlCommand myCommand=new SqlCommand();
				// No Initial Catalog is given, so CREATE DATABASE runs in the login's default
				// database.
				string connectionString="Data Source="+SplitStr[0]+";User Id="+SplitStr[1]+";Password="+SplitStr[3]+";";

				myConnection=new SqlConnection(connectionString);
				myConnection.Open();
				myCommand=new SqlCommand();

				// The file box text (build_d.txt) is appended after the CREATE DATABASE line and
				// sent as one batch.
				string sql="CREATE DATABASE "+SplitStr[2]+"\n";
				sql+=  this.file.Text ;
				myCommand.Connection=myConnection;
				myCommand.CommandText=sql;
				myCommand.ExecuteNonQuery();
				

				//之后测试填充id表

				
				using (StreamReader reader=new StreamReader(Server.MapPath(".")+"\\build_t.txt")) {
					// Every occurrence of the placeholders "tablename", "indexname" and "pathname"
					// in build_t.txt is replaced. For example, the spec
					// h|u|newdb|p|docs|cat1|d:\ft turns "tablename" into docs, "indexname" into
					// cat1 and "pathname" into d:\ft.
					sql= reader.ReadToEnd().Replace("tablename",SplitStr[4]).Replace("indexname",SplitStr[5]).Replace("pathname",SplitStr[6]); 
				}
						
				
				// The "use" prefix makes the table script run inside the database just created
				// rather than the default one.
				sql="use "+SplitStr[2]+"\n"+sql;
				myCommand.CommandText=sql;
				myCommand.ExecuteNonQuery();
				myConnection.Close();


				//登记到datatable表
				string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
				myConnection=new SqlConnection(tconstring);
				myConnection.Open();
				myCommand.Connection=myConnection;

				// The new registry row takes host, user, db and password from the spec. Its isa,
				// mode and ord are left to the column defaults.
				sql="insert into datatable (tablename,host,db,username,pass) values(@tablename,@host,@db,@username,@pass)";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@tablename",SplitStr[4]);
				myCommand.Parameters.AddWithValue("@host",SplitStr[0]);
				myCommand.Parameters.AddWithValue("@db",SplitStr[2]);
				myCommand.Parameters.AddWithValue("@username",SplitStr[1]);
				myCommand.Parameters.AddWithValue("@pass",SplitStr[3]);
				myCommand.ExecuteNonQuery();
				myConnection.Close();
				ms="添加数据库成功";
			} catch(Exception ex) {
				ms="操作失败 :"+ex.Message;
			}
			ls=list();
		}
        /// <summary>
        /// 点击“添加数据表”
        /// </summary>
        /// <param name="src"></param>
        /// <param name="e"></param>
		public void  bt_tb_2( object src, System.Web.UI.WebControls.CommandEventArgs e) {
			
			//在服务器端连接数据库 
			//创建测试填充id表
			//创建tablename表
			try {

				
				// Adds another table to the database of the selected table. It reads that table's
				// stored connection, runs build_t.txt on the remote database with the three fields
				// from tb2 (table, catalog name, catalog path), and registers the new table in
				// datatable with the same connection values.
				string tablename="";
				string host="";
				string username="";
				string password="";
				string db="";
				string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
				SqlConnection myConnection=new SqlConnection(tconstring);
				myConnection.Open();
				SqlDataReader MyDataReader;
				SqlCommand myCommand=new SqlCommand();
				myCommand.Connection=myConnection;
				string sql="select * from datatable where id=@id";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@id",getid());
				MyDataReader=myCommand.ExecuteReader();

				while (MyDataReader.Read()) {
					tablename=MyDataReader["tablename"].ToString();
					host=MyDataReader["host"].ToString();
					username=MyDataReader["username"].ToString();
					password=MyDataReader["pass"].ToString();
					db=MyDataReader["db"].ToString();
				}

				MyDataReader.Close();
				// The registry connection is closed before the remote one opens, and opened again
				// later for the insert.
				myConnection.Close();
				
				//连接数据表 增加id表

				string connectionString="Data Source="+host+";Initial Catalog="+db+";User Id="+username+";Password="+password+";";
				
				myConnection=new SqlConnection(connectionString);
				myConnection.Open();
				string constring=this.tb2.Text;
				char [] sep={'|'};
				// SplitStr[0] is the new table name, [1] replaces "indexname" and [2] replaces
				// "pathname" in the script. Fewer than three fields throws, and the catch reports
				// the failure.
				string [] SplitStr=constring.Split(sep);

				sql="";
				using (StreamReader reader=new StreamReader(Server.MapPath(".")+"\\build_t.txt")) {
					sql= reader.ReadToEnd().Replace("tablename",SplitStr[0]).Replace("indexname",SplitStr[1]).Replace("pathname",SplitStr[2]); 
				}
						
				
				myCommand.Connection=myConnection;
				myCommand.CommandText=sql;
				// Removes the @id parameter from the lookup. The script is sent without
				// parameters, and the insert binds its own set afterwards.
				myCommand.Parameters.Clear();
				myCommand.ExecuteNonQuery();
				myConnection.Close();
					
				//创建tablename表

					
				myConnection=new SqlConnection(tconstring);
				myConnection.Open();
				myCommand.Connection=myConnection;

				// The new row copies host, db, username and pass from the selected table, so both
				// tables list under the same database in the tree.
				sql="insert into datatable (tablename,host,db,username,pass) values(@tablename,@host,@db,@username,@pass)";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@tablename",SplitStr[0]);
				myCommand.Parameters.AddWithValue("@host",host);
				myCommand.Parameters.AddWithValue("@db",db);
				myCommand.Parameters.AddWithValue("@username",username);
				myCommand.Parameters.AddWithValue("@pass",password);
				myCommand.ExecuteNonQuery();
				myConnection.Close();	

				
				ms="添加数据表成功";
			} catch(Exception ex) {
				ms="操作失败 :"+ex.Message;
			}
			ls=list();
		}
		
        /// <summary>
        /// 点击移动
        /// </summary>
        /// <param name="src"></param>
        /// <param name="e"></param>
		public void  bt_tid_2( object src, System.Web.UI.WebControls.CommandEventArgs e) {
			// Moves the selected spider (its tid from the query string) to the table whose
			// datatable id was typed into tb1, by copying that table's connection and name into
			// the spider's tasktable row. Spiders whose link carried mode=main are refused.
			if (getmode()=="main") {
				ms="无法移动主spider";
				ls=list();
				return;
			}
			try {
				string newid=this.tb1.Text;
				string tablename="";
				string host="";
				string username="";
				string password="";
				string db="";
				string tconstring=System.Configuration.ConfigurationSettings.AppSettings["constring2"]; 
				SqlConnection myConnection=new SqlConnection(tconstring);
				myConnection.Open();
				SqlDataReader MyDataReader;
				SqlCommand myCommand=new SqlCommand();
				myCommand.Connection=myConnection;
				string sql="select * from datatable where id=@id";
				myCommand.CommandText=sql;
				myCommand.Parameters.AddWithValue("@id",newid);
				MyDataReader=myCommand.ExecuteReader();

				while (MyDataReader.Read()) {
					tablename=MyDataReader["tablename"].ToString();
					host=MyDataReader["host"].ToString();
					username=MyDataReader["username"].ToString();
					password=MyDataReader["pass"].ToString();
					db=MyDataReader["db"].ToString();
				}

				MyDataReader.Close();
				// An empty host after the read is taken to mean that no datatable row has the
				// typed id.
				if (host=="") {
					myConnection.Close();
					ls=list();
					ms="操作失败，没有此表。";
					return;
				}

				// Only the connection columns and tb change. The spider keeps its comm and ismain
				// values.
				sql="update  tasktable  set host=@host,db=@db,username=@username,pass=@pass,tb=@tb  where tid =@tid";
				myCommand.CommandText=sql;
				myCommand.Parameters.Clear();
				myCommand.Parameters.AddWithValue("@host",host);
				myCommand.Parameters.AddWithValue("@db",db);
				myCommand.Parameters.AddWithValue("@username",username);
				myCommand.Parameters.AddWithValue("@pass",password);
				myCommand.Parameters.AddWithValue("@tb",tablename);
				myCommand.Parameters.AddWithValue("@tid",getid());
				myCommand.ExecuteNonQuery();
				myConnection.Close();
				ms="移动成功";
			} catch(Exception ex) {
				ms="操作失败 :"+ex.Message;
			}
			ls=list();
		}

        /// <summary>
        /// 检查用户认证
        /// </summary>
		public void ckuser() 
        {
			// Checks the "webspider" cookie as a forms-authentication ticket against the user name
			// in the "user" app setting, and redirects to log.aspx when the cookie is missing,
			// cannot be decrypted, has expired or names another user. A valid ticket is renewed
			// when old and sent back in the same cookie. The "password" setting is read here but
			// not compared.
			string user,password;
			
			user=System.Configuration.ConfigurationSettings.AppSettings["user"];
			password=System.Configuration.ConfigurationSettings.AppSettings["password"];
			if (Request.Cookies["webspider"]==null) {
				// Response.Redirect(url) ends the response, so the ticket checks below are skipped
				// when there is no cookie.
				Response.Redirect("log.aspx");
			} else {
				HttpCookie MyCookie=Request.Cookies["webspider"];

				FormsAuthenticationTicket ticket=null;
				// A malformed cookie value makes Decrypt throw. The exception is swallowed, so the
				// null ticket leads to the redirect below.
				try { ticket=FormsAuthentication.Decrypt(MyCookie.Value); } catch {}
				if ((ticket==null) || ticket.Expired || (ticket.Name!=user)) Response.Redirect("log.aspx");
				// RenewTicketIfOld returns a fresh ticket once more than half the lifetime has
				// passed, and otherwise the same ticket. The cookie value is rewritten either way.
				MyCookie.Value=FormsAuthentication.Encrypt(FormsAuthentication.RenewTicketIfOld(ticket));
				Response.AppendCookie(MyCookie);
			}
		}

        /// <summary>
        /// Define page load
        /// </summary>
        /// <param name="src"></param>
        /// <param name="e"></param>
		public void Page_Load(object src, System.EventArgs e) {
			// The login check runs first on every request, including postbacks, before any control
			// state is touched.
			this.ckuser();
      	
			//hide all
			this.tableorder.Visible=false;
			this.tableid.Visible=false;

			this.bt8.Visible=false;
			this.lb1.Visible=false;
			this.tb2.Visible=false;
			
			this.dp1.Visible=false;
			this.dp2.Visible=false;
			this.dp1.Enabled=true;
			this.dp2.Enabled=true;

			this.tb1.Visible=false;
			this.bt1.Visible=false;
			this.bt2.Visible=false;
			this.bt3.Visible=false;
			this.bt4.Visible=false;
			this.bt5.Visible=false;
			this.file.Visible=false;

			this.ltot.Visible=false;
			this.bt10.Visible=false;
			this.mainspider.Visible=false;

			this.spiderid.Visible=false;
			this.bt11.Visible=false;


			// The tree is built here only on the first request. On postbacks the event handler
			// rebuilds ls after it has made its change.
			if (!IsPostBack) 
				ls=list();
			try {
			// action=dotid comes from spider links in the tree and shows the spider action list.
			// action=dotb comes from table links and shows the table action list.
			if (getaction()=="dotid") {
				this.dp1.Visible=true;
				this.bt1.Visible=true;
			}
			if (getaction()=="dotb") {
				this.dp2.Visible=true;
				this.bt3.Visible=true;
			}
			} catch(Exception ex1) {
			
			}
			
		}
        /// <summary>
        /// 获取action 
        /// </summary>
        /// <returns></returns>
		public string getaction() 
        {
			// Returns null when the page is opened without an action parameter. Then neither
			// action block in Page_Load matches.
			string tempid=Request.QueryString["action"];
			return tempid;
		}
        /// <summary>
        /// 获取id
        /// </summary>
        /// <returns></returns>
        public string getid()
        {
            // Holds the datatable id for table links and the tid for spider links. Every handler
            // that uses it relies on which kind of link was followed.
            string tempid = Request.QueryString["id"];
            return tempid;
        }
        /// <summary>
        /// function:返回列表
        /// </summary>
        /// <returns></returns>
        public string list()
        {

            // Builds the tree HTML: each host, then its databases, then their tables, each
            // followed by the spiders attached to it. A table line links back with action=dotb,
            // its id and its mode. A spider line links with action=dotid, its tid and its ismain
            // value, which getid and getmode read back on the next request.
            try
            {
                string tconstring = System.Configuration.ConfigurationSettings.AppSettings["constring2"];
                System.Data.SqlClient.SqlConnection myConnection = new System.Data.SqlClient.SqlConnection(tconstring);
                myConnection.Open();
                System.Data.SqlClient.SqlDataReader MyDataReader;
                System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand();
                myCommand.Connection = myConnection;
                // Counts the registry rows into tconstringid before the tree query runs.
                string sql = "select count(*)as ct from datatable";
                myCommand.CommandText = sql;
                MyDataReader = myCommand.ExecuteReader();
                int tconstringid = 0;
                while (MyDataReader.Read())
                {
                    tconstringid = int.Parse(MyDataReader["ct"].ToString());
                }
                MyDataReader.Close();
                // The left join yields one row per table-spider pair, and a single row with an
                // empty tid for a table without spiders. Sorting by host, db and id keeps the rows
                // of a group together, which the last* comparisons below depend on. Reading "db"
                // by name returns the first db column in the list, a.db.
                sql = "select  a.id,a.host,a.db,b.tid,a.db,b.db,a.tablename,a.isa,b.comm,a.lastfill,a.mode,b.ismain,a.tot,ltot  from  datatable a LEFT OUTER JOIN tasktable b  ON a.tablename=b.tb and a.host=b.host and a.username=b.username and a.db=b.db order by a.host , a.db , a.id ";
                myCommand.CommandText = sql;
                MyDataReader = myCommand.ExecuteReader();
                string lasthost = "";
                string lastdb = "";
                string lastid = "";
                string lasttid = "";
                int i = 0;
                string tempstr = "";
                // Each row adds a host header if the host changed, a database header if the db
                // changed, and a table line if the id changed, always followed by its spider line
                // when tid is not empty. For example, rows (h1,d1,1,t1), (h1,d1,1,t2),
                // (h1,d2,2,none) give host h1, db d1, table 1, spider t1, spider t2, db d2, table
                // 2.
                while (MyDataReader.Read())
                {
                    string tid;
                    string currentid = MyDataReader["id"].ToString();
                    string currenttid = MyDataReader["tid"].ToString();
                    if (lasthost != MyDataReader["host"].ToString())
                    {
                        tempstr = tempstr + "<img border=0 src=host.gif>[" + MyDataReader["host"].ToString() + "]<BR>";
                        if (lastdb != MyDataReader["db"].ToString())
                        {
                            tempstr = tempstr + "&nbsp&nbsp;<img border=0 src=db.gif>" + MyDataReader["db"].ToString() + "<BR>";
                            if (lastid != MyDataReader["id"].ToString())
                            {
                                #region nonono
                                // The table line shows the name with its id, lastfill, mode, tot
                                // and ltot. yes.gif marks isa 'a', and select.gif marks the table
                                // currently chosen through action=dotb.
                                tempstr = tempstr + "&nbsp;&nbsp;&nbsp;&nbsp;<a href=admin2.aspx?action=dotb&id=" + MyDataReader["id"].ToString() + "&mode=" + MyDataReader["mode"].ToString() + "><img border=0 src=tb.gif>" + MyDataReader["tablename"].ToString() + "(id:" + MyDataReader["id"].ToString() + ")</a>&nbsp;&nbsp" + MyDataReader["lastfill"].ToString() + "&nbsp;&nbsp<b>&nbsp;&nbsp" + MyDataReader["mode"].ToString() + "&nbsp;&nbsp</b><b>&nbsp;&nbsp" + MyDataReader["tot"].ToString() + "&nbsp;&nbsp</b><b>&nbsp;&nbsp" + MyDataReader["ltot"].ToString() + "&nbsp;&nbsp</b>";
                                if (MyDataReader["isa"].ToString() == "a") tempstr = tempstr + "<img src='yes.gif'>";
                                if (MyDataReader["id"].ToString() == getid() && getaction() == "dotb") tempstr = tempstr + "<img src='select.gif'>";
                                tempstr = tempstr + "<BR>";
                                tid = MyDataReader["tid"].ToString();
                                // A null tid from the outer join converts to an empty string, so
                                // tables without spiders get no spider line.
                                if (tid != "")
                                {
                                    // The spider line shows the tid and its ismain value, with
                                    // st.gif when comm is 'b' and stop.gif otherwise, plus
                                    // select.gif when this spider is the current dotid selection.
                                    tempstr = tempstr + "&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;<a href=admin2.aspx?action=dotid&id=" + tid + "&mode=" + MyDataReader["ismain"].ToString() + "><img border=0 src=sp.gif>" + tid + "</a><b>&nbsp;&nbsp" + MyDataReader["ismain"].ToString() + "&nbsp;&nbsp</b>";
                                    if (MyDataReader["comm"].ToString() == "b") tempstr = tempstr + "<img src='st.gif'>";
                                    else tempstr = tempstr + "<img src='stop.gif'>";
                                    if (MyDataReader["tid"].ToString() == getid() && getaction() == "dotid") tempstr = tempstr + "<img src='select.gif'>";
                                    tempstr = tempstr + "<BR>";
                                }
                                #endregion
                            }
                            else
                            {
                                // Same table as the previous row but another spider, so only the
                                // spider line is added.
                                tid = MyDataReader["tid"].ToString();
                                if (tid != "")
                                {

                                    tempstr = tempstr + "&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;<a href=admin2.aspx?action=dotid&id=" + tid + "&mode=" + MyDataReader["ismain"].ToString() + "><img border=0 src=sp.gif>" + tid + "</a><b>&nbsp;&nbsp" + MyDataReader["ismain"].ToString() + "&nbsp;&nbsp</b>";
                                    if (MyDataReader["comm"].ToString() == "b") tempstr = tempstr + "<img src='st.gif'>";
                                    else tempstr = tempstr + "<img src='stop.gif'>";
                                    if (MyDataReader["tid"].ToString() == getid() && getaction() == "dotid") tempstr = tempstr + "<img src='select.gif'>";
                                    tempstr = tempstr + "<BR>";
                                }
                            }
                        }
                        else
                        {
                            // Same host and a new database would have printed its header above.
                            // Here the host header is skipped, and the database header too in this
                            // branch, because the db did not change.
                            if (lastid != MyDataReader["id"].ToString())
                            {
                                tempstr = tempstr + "&nbsp;&nbsp;&nbsp;&nbsp;<a href=admin2.aspx?action=dotb&id=" + MyDataReader["id"].ToString() + "&mode=" + MyDataReader["mode"].ToString() + "><img border=0 src=tb.gif>" + MyDataReader["tablename"].ToString() + "(id:" + MyDataReader["id"].ToString() + ")</a>&nbsp;&nbsp" + MyDataReader["lastfill"].ToString() + "&nbsp;&nbsp<b>&nbsp;&nbsp" + MyDataReader["mode"].ToString() + "&nbsp;&nbsp</b><b>&nbsp;&nbsp" + MyDataReader["tot"].ToString() + "&nbsp;&nbsp</b><b>&nbsp;&nbsp" + MyDataReader["ltot"].ToString() + "&nbsp;&nbsp</b>";
                                if (MyDataReader["isa"].ToString() == "a") tempstr = tempstr + "<img src='yes.gif'>";
                                if (MyDataReader["id"].ToString() == getid() && getaction() == "dotb") tempstr = tempstr + "<img src='select.gif'>";
                                tempstr = tempstr + "<BR>";
                                tid = MyDataReader["tid"].ToString();
                                if (tid != "")
                                {
                                    tempstr = tempstr + "&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;<a href=admin2.aspx?action=dotid&id=" + tid + "&mode=" + MyDataReader["ismain"].ToString() + "><img border=0 src=sp.gif>" + tid + "</a><b>&nbsp;&nbsp" + MyDataReader["ismain"].ToString() + "&nbsp;&nbsp</b>";
                                    if (MyDataReader["comm"].ToString() == "b") tempstr = tempstr + "<img src='st.gif'>";
                                    else tempstr = tempstr + "<img src='stop.gif'>";
                                    if (MyDataReader["tid"].ToString() == getid() && getaction() == "dotid") tempstr = tempstr + "<img src='select.gif'>";
                                    tempstr = tempstr + "<BR>";
                                }
                            }
                            else
                            {
                                tid = MyDataReader["tid"].ToString();
                                if (tid != "")
                                {

                                    tempstr = tempstr + "&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;<a href=admin2.aspx?action=dotid&id=" + tid + "&mode=" + MyDataReader["ismain"].ToString() + "><img border=0 src=sp.gif>" + tid + "</a><b>&nbsp;&nbsp" + MyDataReader["ismain"].ToString() + "&nbsp;&nbsp</b>";
                                    if (MyDataReader["comm"].ToString() == "b") tempstr = tempstr + "<img src='st.gif'>";
                                    else tempstr = tempstr + "<img src='stop.gif'>";
                                    if (MyDataReader["tid"].ToString() == getid() && getaction() == "dotid") tempstr = tempstr + "<img src='select.gif'>";
                                    tempstr = tempstr + "<BR>";
                                }
                            }
                        }
                    }
                    else
                    {
                        // The host is unchanged, so only a new database header and the lines under
                        // it are emitted.
                        if (lastdb != MyDataReader["db"].ToString())
                        {
                            tempstr = tempstr + "&nbsp;&nbsp;<img border=0 src=db.gif>" + MyDataReader["db"].ToString() + "<BR>";
                            if (lastid != MyDataReader["id"].ToString())
                            {
                                tempstr = tempstr + "&nbsp;&nbsp;&nbsp;&nbsp;<a href=admin2.aspx?action=dotb&id=" + MyDataReader["id"].ToString() + "&mode=" + MyDataReader["mode"].ToString() + "><img border=0 src=tb.gif>" + MyDataReader["tablename"].ToString() + "(id:" + MyDataReader["id"].ToString() + ")</a>&nbsp;&nbsp" + MyDataReader["lastfill"].ToString() + "&nbsp;&nbsp<b>&nbsp;&nbsp" + MyDataReader["mode"].ToString() + "&nbsp;&nbsp</b><b>&nbsp;&nbsp" + MyDataReader["tot"].ToString() + "&nbsp;&nbsp</b><b>&nbsp;&nbsp" + MyDataReader["ltot"].ToString() + "&nbsp;&nbsp</b>";
                                if (MyDataReader["isa"].ToString() == "a") tempstr = tempstr + "<img src='yes.gif'>";
                                if (MyDataReader["id"].ToString() == getid() && getaction() == "dotb") tempstr = tempstr + "<img src='select.gif'>";
                                tempstr = tempstr + "<BR>";
                                tid = MyDataReader["tid"].ToString();
                                if (tid != "")
                                {
                                    tempstr = tempstr + "&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;<a href=admin2.aspx?action=dotid&id=" + tid + "&mode=" + MyDataReader["ismain"].ToString() + "><img border=0 src=sp.gif>" + tid + "</a><b>&nbsp;&nbsp" + MyDataReader["ismain"].ToString() + "&nbsp;&nbsp</b>";
                                    if (MyDataReader["comm"].ToString() == "b") tempstr = tempstr + "<img src='st.gif'>";
                                    else tempstr = tempstr + "<img src='stop.gif'>";
                                    if (MyDataReader["tid"].ToString() == getid() && getaction() == "dotid") tempstr = tempstr + "<img src='select.gif'>";
                                    tempstr = tempstr + "<BR>";
                                }
                            }
                            else
                            {
                                tid = MyDataReader["tid"].ToString();
                                if (tid != "")
                                {

                                    tempstr = tempstr + "&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;<a href=admin2.aspx?action=dotid&id=" + tid + "&mode=" + MyDataReader["ismain"].ToString() + "><img border=0 src=sp.gif>" + tid + "</a><b>&nbsp;&nbsp" + MyDataReader["ismain"].ToString() + "&nbsp;&nbsp</b>";
                                    if (MyDataReader["comm"].ToString() == "b") tempstr = tempstr + "<img src='st.gif'>";
                                    else tempstr = tempstr + "<img src='stop.gif'>";
                                    if (MyDataReader["tid"].ToString() == getid() && getaction() == "dotid") tempstr = tempstr + "<img src='select.gif'>";
                                    tempstr = tempstr + "<BR>";
                                }
                            }
                        }
                        else
                        {
                            // Host and database both match the previous row, so only a new table
                            // line (when the id changed) and the spider line are added.
                            if (lastid != MyDataReader["id"].ToString())
                            {
                                tempstr = tempstr + "&nbsp;&nbsp;&nbsp;&nbsp;<a href=admin2.aspx?action=dotb&id=" + MyDataReader["id"].ToString() + "&mode=" + MyDataReader["mode"].ToString() + "><img border=0 src=tb.gif>" + MyDataReader["tablename"].ToString() + "(id:" + MyDataReader["id"].ToString() + ")</a>&nbsp;&nbsp" + MyDataReader["lastfill"].ToString() + "&nbsp;&nbsp<b>&nbsp;&nbsp" + MyDataReader["mode"].ToString() + "&nbsp;&nbsp</b><b>&nbsp;&nbsp" + MyDataReader["tot"].ToString() + "&nbsp;&nbsp</b><b>&nbsp;&nbsp" + MyDataReader["ltot"].ToString() + "&nbsp;&nbsp</b>";
                                if (MyDataReader["isa"].ToString() == "a") tempstr = tempstr + "<img src='yes.gif'>";
                                if (MyDataReader["id"].ToString() == getid() && getaction() == "dotb") tempstr = tempstr + "<img src='select.gif'>";
                                tempstr = tempstr + "<BR>";
                                tid = MyDataReader["tid"].ToString();
                                if (tid != "")
                                {
                                    tempstr = tempstr + "&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;<a href=admin2.aspx?action=dotid&id=" + tid + "&mode=" + MyDataReader["ismain"].ToString() + "><img border=0 src=sp.gif>" + tid + "</a><b>&nbsp;&nbsp" + MyDataReader["ismain"].ToString() + "&nbsp;&nbsp</b>";
                                    if (MyDataReader["comm"].ToString() == "b") tempstr = tempstr + "<img src='st.gif'>";
                                    else tempstr = tempstr + "<img src='stop.gif'>";
                                    if (MyDataReader["tid"].ToString() == getid() && getaction() == "dotid") tempstr = tempstr + "<img src='select.gif'>";
                                    tempstr = tempstr + "<BR>";
                                }
                            }
                            else
                            {
                                tid = MyDataReader["tid"].ToString();
                                if (tid != "")
                                {

                                    tempstr = tempstr + "&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;<a href=admin2.aspx?action=dotid&id=" + tid + "&mode=" + MyDataReader["ismain"].ToString() + "><img border=0 src=sp.gif>" + tid + "</a><b>&nbsp;&nbsp" + MyDataReader["ismain"].ToString() + "&nbsp;&nbsp</b>";
                                    if (MyDataReader["comm"].ToString() == "b") tempstr = tempstr + "<img src='st.gif'>";
                                    else tempstr = tempstr + "<img src='stop.gif'>";
                                    if (MyDataReader["tid"].ToString() == getid() && getaction() == "dotid") tempstr = tempstr + "<img src='select.gif'>";
                                    tempstr = tempstr + "<BR>";
                                }
                            }
                        }
                    }
                    // Remembered after each row, so the next row is compared with this one. For
                    // the first row all of them are empty, which forces the host, database and
                    // table headers.
                    lasthost = MyDataReader["host"].ToString();
                    lastdb = MyDataReader["db"].ToString();
                    lastid = MyDataReader["id"].ToString();
                    lasttid = MyDataReader["tid"].ToString();
                }
                MyDataReader.Close();
                myConnection.Close();
                return (tempstr);
            }
            catch (Exception ex)
            {
                // The error text goes into ms, and the tree area gets a short failure line in
                // place of the list.
                ms = "操作失败 :" + ex.Message;
                return ("列表失败<BR>");
            }
        }
        #endregion 
	}
}
