/*
 * Creates a new SQL Server database and a server login with a random password. It maps the login
 * into the database as a user in the db_owner and db_backupoperator roles, then writes a
 * connection string for that login to install.config in the folder given as the first argument.
 * Main runs the steps in order, and each helper opens its own integrated-security connection to
 * run one batch. Any exception is printed and written to install_sql.log, and Main then returns
 * normally.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;


namespace SQLSetup
{
    class Program
    {
        private const string connectionString = @"Data Source=localhost\NORDENEX;Integrated Security = True";
        private const string connectionStringTemplate = @"Data Source=localhost\NORDENEX;Integrated Security = False;Initial Catalog={0};User ID={1};Password = {2};";

        static void Main(string[] args)
        {
            try
            {
                string appPath = null;
                if (args.Length > 0)
                    appPath = args[0];
                // A missing or empty first argument throws here, so it ends up in the same log
                // path as a database failure.
                if (String.IsNullOrEmpty(appPath))
                    throw new Exception("args[0] should be set to web application root");
                
                Console.WriteLine(appPath);

                // The "0#" format pads month, day, hour, minute and second to two digits, so a
                // four-digit year gives a 14-digit suffix shared by the database and login names.
                string dateTimeStr = string.Format("{0}{1:0#}{2:0#}{3:0#}{4:0#}{5:0#}",
                    DateTime.Now.Year,
                    DateTime.Now.Month, 
                    DateTime.Now.Day,
                    DateTime.Now.Hour,
                    DateTime.Now.Minute,
                    DateTime.Now.Second);

                string dbName = "Nordenex" + dateTimeStr;
                string dbUserName = "NordenexUser" + dateTimeStr;

                Guid guid = Guid.NewGuid();
                // The "N" format gives 32 hex digits with no hyphens, e.g.
                // "3f3b93691314cb1b08c48f4e8190ceb0", so the password has no quote to escape.
                string dbUserPassword = guid.ToString("N");

                // The order matters: SetDbUser needs both the database, for its USE, and the
                // login, for CREATE USER FOR LOGIN.
                CreateDb(connectionString, dbName);
                CreateDbUser(connectionString, dbUserName, dbUserPassword);
                SetDbUser(connectionString, dbUserName, dbName);

                XmlDocument xmlDoc = new XmlDocument();
                XmlNode xRoot = xmlDoc.AppendChild(xmlDoc.CreateElement("options"));
                XmlNode xNode = xRoot.AppendChild(xmlDoc.CreateElement("ConnectionString"));
                // The stored string uses SQL authentication as the new login with the new database
                // as Initial Catalog, not the integrated-security string used for setup.
                xNode.AppendChild(xmlDoc.CreateTextNode(string.Format(connectionStringTemplate, dbName, dbUserName, dbUserPassword)));
             
                // FileMode.Create overwrites any existing install.config.
                using(FileStream output = new FileStream(Path.Combine(appPath, "install.config"),  FileMode.Create, FileAccess.Write))
                {
                    XmlWriterSettings xmlSettings = new XmlWriterSettings();
                    xmlSettings.Indent = true;
                    xmlSettings.IndentChars = "\t";
                    xmlSettings.Encoding = Encoding.UTF8;
                    using(XmlWriter writer = XmlWriter.Create(output, xmlSettings))
                    {
                         xmlDoc.Save(writer);                       
                    }
                }                  
                
            }
            catch (Exception exception)
            {
                Debug.WriteLine(exception);
                Console.WriteLine(exception);
                // The log goes to the parent of the executable's folder, not to appPath, and is
                // overwritten on each failure.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(Application.StartupPath),"install_sql.log"), exception.ToString(), Encoding.UTF8); 
            }
        }

        /// <summary>
        /// Doubling ']' keeps the value inside the surrounding brackets, e.g. "a]b" becomes "a]]b";
        /// null becomes an empty name.
        /// </summary>
        private static string QuoteName(string name)
        {
            return (name ?? string.Empty).Replace("]", "]]");
        }

        /// <summary>
        /// Doubling single quotes keeps the value inside a quoted literal, e.g. "O'Neil" becomes
        /// "O''Neil".
        /// </summary>
        private static string QuoteString(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        public static void CreateDb(string connectionString, string dbName)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();

                // The COLLATE clause fixes a case-insensitive, accent-sensitive Latin1 collation
                // instead of the server default.
                SqlCommand command = new SqlCommand(
                    String.Format(@"CREATE DATABASE [{0}] COLLATE Latin1_General_CI_AS", QuoteName(dbName)));
                command.Connection = conn;
                command.ExecuteNonQuery();

                conn.Close();
            }
        }

        public static void SetDbUser(string connectionString, string userName, string dbName)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();

                // USE switches the batch to the new database so the user is created there; the
                // name goes in once as a bracketed identifier and once as a string literal for
                // sp_addrolemember.
                SqlCommand command = new SqlCommand(
                    String.Format(@"USE [{1}]; CREATE USER [{0}] FOR LOGIN [{0}]; EXEC sp_addrolemember N'db_owner', N'{2}';EXEC sp_addrolemember N'db_backupoperator', N'{2}';", QuoteName(userName), QuoteName(dbName), QuoteString(userName)));
                command.Connection = conn;
                command.ExecuteNonQuery();

                conn.Close();
            }
        }

        public static void CreateDbUser(string connectionString, string userName, string userPassword)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();

                // The login is server-level, so this runs without selecting any database.
                SqlCommand command = new SqlCommand(
                    String.Format(@"CREATE LOGIN [{0}] WITH PASSWORD = '{1}';", QuoteName(userName), QuoteString(userPassword)));
                command.Connection = conn;
                command.ExecuteNonQuery();

                conn.Close();
            }           
        }
    }
}
