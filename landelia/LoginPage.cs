/*
 * Checks a posted user name and password against two application settings and, on an exact match,
 * issues a forms-authentication cookie under a custom name and redirects to the admin page.
 */
namespace landelia
{
    using System;
    using System.Configuration;
    using System.Data.SqlClient;
    using System.Web;
    using System.Web.Security;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    public class LoginPage : Page
    {
        public Button LoginButton;
        public TextBox pass;
        public TextBox user;

        public void Page_Load(object src, EventArgs e)
        {
        }

        /// <summary>
        /// On any mismatch nothing happens, so the page simply re-renders with no message.
        /// </summary>
        public void ckuser(object src, CommandEventArgs e)
        {
            string ck_user = ConfigurationSettings.AppSettings["user"];
            string ck_pass = ConfigurationSettings.AppSettings["password"];
            if ((this.user.Text == ck_user) && (this.pass.Text == ck_pass))
            {
                // Passing false makes the cookie non-persistent, so it lasts only for the browser
                // session.
                HttpCookie cookie = FormsAuthentication.GetAuthCookie(ck_user, false);
                cookie.Name = "webspider";
                this.Response.AppendCookie(cookie);
                this.Response.Redirect("admin2.aspx");
            }
        }
    }
}
