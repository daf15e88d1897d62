/*
 * Removes a Commerce Server site from the console. The site name comes from the command line, or
 * the user picks it from a numbered list. For that site, RemoveCSSite first collects the distinct
 * SQL databases named in the site's connection-string properties and drops each one after killing
 * its open sessions. It then deletes the IIS virtual directories of the site's Address resources
 * with their folders, the global resources whose names match the site, the site's local resources
 * and finally the site entry. The three configuration objects that all these steps share are
 * released at the end, so an instance serves one RemoveCSSite call.
 */
using System;
using System.Collections;
using System.Data.OleDb;
using CommerceServer.Core.Configuration;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.Diagnostics;
using System.Security.AccessControl;

/*******************************************************************************
 *
 * Delete Sites 
 *
 * File name:   DeleteSite
 *
 * Purpose: Allows you to delete an existing site via Code.
 *
 *          Deletes Applications, all associated Databases and Global Resource for a given site.
 *
 *******************************************************************************/
namespace CommerceServerTools
{
    /// <summary>
    /// Each instance is bound to one site name by its constructor, and all of its methods act on
    /// that site.
    /// </summary>
    class DeleteSite
    {
        /// <summary>
        /// Global configuration used to delete the site's global resources and the site entry
        /// itself.
        /// </summary>
        IGlobalConfig oGlbCfg = new GlobalConfig();
        /// <summary>
        /// Read-only view of the site, used only to find its database connection strings.
        /// </summary>
        ISiteConfigReadOnly SiteCfg = new SiteConfigReadOnly();
        /// <summary>
        /// Writable view of the site, whose fields are read for applications and removed as local
        /// resources.
        /// </summary>
        ISiteConfig siteConfig = new SiteConfig();
        /// <summary>
        /// Site names in display order. The index printed next to each name is the index Main uses
        /// here, and the list is rebuilt on every call to Displaysites.
        /// </summary>
        static ArrayList CSSites;
        ArrayList connectionsStr;
        ArrayList databases;
        string sitename;

        /// <summary>
        /// Initializing all three configuration objects here is the precondition for every other
        /// instance method. Any exception raised here propagates to Main, which prints its message.
        /// </summary>
        public DeleteSite(string siteName)
        {
            databases = new ArrayList();
            sitename = siteName;
            connectionsStr = new ArrayList();
            oGlbCfg.Initialize("");


            SiteCfg.Initialize(sitename);
            siteConfig.Initialize(sitename);

        }

        /// <summary>
        /// Runs interactively when there are no arguments, otherwise deletes the site named by the
        /// first argument.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {

            string inStr = null;

            if (args.Length == 0) // no parameters, interactive main
            {

                Displaysites();

                inStr = Console.ReadLine();

                // The end of input (null) quits as an empty line does.
                while (inStr != "" && inStr != null)
                {
                    try
                    {

                        // A non-numeric entry throws FormatException and the list is shown again.
                        // An entry too large for an Int16 throws OverflowException, and a number
                        // outside the list throws ArgumentOutOfRangeException from the ArrayList;
                        // both are caught below, print their message once and end the loop.
                        int i = Convert.ToInt16(inStr);
                        // Clearing the input ends the loop after this attempt, whether the
                        // deletion succeeds or fails, so one run deletes at most one site.
                        inStr = "";

                        Console.WriteLine();
                        Console.WriteLine("Deleting " + DeleteSite.CSSites[i] + "...");
                        DeleteSite deleteSite;

                        // Failures from the constructor or the removal are reported here, and the
                        // outer loop still ends.
                        try
                        {
                            deleteSite = new DeleteSite(DeleteSite.CSSites[i].ToString());
                            deleteSite.RemoveCSSite();
                        }
                        catch (Exception er)
                        {
                            Console.WriteLine(er.Message);
                        }
                    }
                    catch (FormatException)
                    {
                        // inStr still holds the rejected entry here, because the conversion threw
                        // before it was cleared.
                        Console.WriteLine("\n(" + inStr + ") does not correspond to a Commerce Site\n");
                        Displaysites();
                        inStr = Console.ReadLine();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        inStr = "";
                    }
                }
            }
            else //parameter as site name entered
            {

                // Only the first argument is used, as an exact site name. Nothing is listed and
                // there is no prompt.
                inStr = args[0];


                if (inStr != null)
                {

                    try
                    {
                        DeleteSite deleteSite = new DeleteSite(inStr);
                        deleteSite.RemoveCSSite();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }

            }
        }

        /// <summary>
        /// Each field of the Sites() recordset holds one site name. ArrayList.Add returns the new
        /// index, so the numbers shown start at 0 and match CSSites. For example, with sites A and
        /// B it prints "(0) A" and "(1) B".
        /// </summary>
        private static void Displaysites()
        {
            CSSites = new ArrayList();
            IGlobalConfig2 g = new GlobalConfig2();
            g.Initialize("");

            ADODB.Recordset rs = g.Sites();
            int i = 0;

            foreach (ADODB.Field f in rs.Fields)
            {
                i = CSSites.Add(f.Value.ToString());
                Console.WriteLine("(" + i.ToString() + ") " + f.Value.ToString());
            }

            Console.Write("Select a number for corresponding Commerce Site (or enter to quit): ");

        }

        /// <summary>
        /// Returns a sorted list without duplicates of OLE DB connection strings, one per distinct
        /// database and server pair, built from the site's resource properties.
        /// </summary>
        private ArrayList GetConnectionStrings()
        {

            ArrayList ConStrings = new ArrayList();

            // Each field whose value is a recordset is one resource, and its own fields are that
            // resource's properties.
            foreach (ADODB.Field field in SiteCfg.Fields)
            {
                ADODB.Recordset recordset = field.Value as ADODB.Recordset;
                if (recordset != null)
                {
                    foreach (ADODB.Field f in recordset.Fields)
                    {
                        // IndexOf(...) == 0 means the property name starts with that prefix, so
                        // names such as connstr_db_Catalog match.
                        if (f.Name.IndexOf("connstr_db", 0) == 0 || f.Name.IndexOf("s_BizDataStoreConnectionString") == 0)
                        {
                            string connstr = f.Value.ToString();
                            string dbName;
                            string dbServer;
                            GetDatabase(connstr, out dbName, out dbServer);

                            // Connection strings without an Initial Catalog yield an empty name
                            // and are skipped.
                            if (dbName != "")
                            {
                                //build oledb connection string

                                connstr = "Provider=SQLOLEDB.1;Integrated Security=SSPI;Persist Security Info=True;Initial Catalog=" + dbName + ";Data Source=" + dbServer + ";";

                                // BinarySearch is only correct on a sorted list, which is why the
                                // list is sorted again after each Add.
                                if (ConStrings.BinarySearch(connstr, Comparer.Default) < 0 && connstr != "")
                                {

                                    ConStrings.Add(connstr);

                                    ConStrings.Sort();
                                }
                            }
                        }
                    }
                }
            }

            Console.WriteLine("Retrieved all connection strings.");
            return ConStrings;

        }


        /// <summary>
        /// Connection strings are collected first, while the site's resources still exist in
        /// configuration. An exception from opening a master connection propagates and stops the
        /// remaining steps.
        /// </summary>
        public void RemoveCSSite()
        {

            ArrayList cons = GetConnectionStrings();
            foreach (string con in cons)
            {
                string dbName;
                string dbServer;
                GetDatabase(con, out dbName, out dbServer);
                DropCSDatabases(dbServer, dbName);
            }


            // The IIS applications are read from siteConfig, so this step runs before
            // DeleteLocalResources removes those resources.
            DeleteApplications();
            DeleteGlobalResources();
            DeleteLocalResources();
            DeleteCSSite();


            // Release the references
            ReleaseCOMObject(oGlbCfg);
            // After these releases the instance's configuration objects can no longer be used, so
            // RemoveCSSite must not be called twice on one instance.
            ReleaseCOMObject(SiteCfg);
            ReleaseCOMObject(siteConfig);
        }


        /// <summary>
        /// OleDbConnection only parses the string here and never opens it. Database and DataSource
        /// return the Initial Catalog and Data Source values, or empty strings if they are absent.
        /// </summary>
        private void GetDatabase(string ConStr, out string dbName, out string dbServer)
        {
            OleDbConnection cn = new OleDbConnection();
            cn.ConnectionString = ConStr;
            dbName = cn.Database;
            dbServer = cn.DataSource;
        }

        /// <summary>
        /// The excluded names are compared exactly and case-sensitively.
        /// </summary>
        private void DropCSDatabases(string dbServer, string dbName)
        {
            //drop the given database unless it is DirectMailer or Predictor.

            if (dbName != "DirectMailer" && dbName != "Predictor")
            {
                // create the connection object 
                SqlConnection connSQL = null;
                // create the command object 
                SqlCommand cmdSQL = null;

                // set the SQL string
                string strSQL = "DROP DATABASE [" + dbName.Replace("]", "]]") + "]";

                // initialize the connection object 
                connSQL = new
                System.Data.SqlClient.SqlConnection("Data Source=" + dbServer + ";Initial Catalog=master;Integrated Security=SSPI");

                // This connection is opened outside the try, so a failure to connect propagates to
                // RemoveCSSite and no later database is dropped.
                connSQL.Open();

                //kill any active connections for database to be deleted.
                KillActiveDBConnections(dbServer, dbName);

                //drop database.
                try
                {
                    // initialize the command object 
                    cmdSQL = new SqlCommand(strSQL, connSQL);

                    // specify the type as text 
                    cmdSQL.CommandType = CommandType.Text;

                    // execute the SQL statement 
                    cmdSQL.ExecuteReader();

                    // ExecuteReader runs the DROP. The message prints only if it returned without
                    // throwing.
                    Console.WriteLine("\nDeleted the database " + dbName + ".");
                }
                catch (Exception er)
                {
                    Console.WriteLine(er.Message);
                }
                finally
                {
                    // The master connection is closed whether or not the DROP succeeds.
                    connSQL.Close();
                }

            }
        }

        /// <summary>
        /// Any exception ends the whole loop, so applications after a failing one are not deleted.
        /// </summary>
        private void DeleteApplications()
        {
            try
            {

                Console.WriteLine("\nDeleting the site's Applications...\n");

                foreach (ADODB.Field field in siteConfig.Fields)
                {
                    ADODB.Recordset recordset = field.Value as ADODB.Recordset;
                    if (recordset != null)
                    {

                        // Only resources of type Address describe a web application with a server
                        // and virtual root.
                        if (recordset.Fields["s_ResourceType"].Value.ToString() == "Address")
                        {
                            // MakeArrayFromString turns the stored value into an array, and only
                            // its first machine and first instance are passed on, so just one web
                            // server is handled per application.
                            Array Servers = (Array)siteConfig.MakeArrayFromString(recordset.Fields["s_WebServerMachine"].Value.ToString());
                            Array IISInst = (Array)siteConfig.MakeArrayFromString(recordset.Fields["s_WebServerInstance"].Value.ToString());
                            string sPath = recordset.Fields["s_VirtualRootName"].Value.ToString();

                            DeleteWebSite(Servers.GetValue(0).ToString(), IISInst.GetValue(0).ToString(), sPath);

                        }
                    }

                }


            }
            catch (Exception er) { Console.WriteLine("Unable to delete Application: " + er.Message); }
        }


        /// <summary>
        /// Resets IIS on the server, then deletes the virtual directory and its folder, unless the
        /// directory is the instance root.
        /// </summary>
        private void DeleteWebSite(string Server, string IISInstance, string sPath)
        {

            bool root = false;
            // ADSI path of the root virtual directory of this IIS site instance. Its Path property
            // is the physical root folder.
            string rootPath = "IIS:\\\\" + Server + "\\W3SVC\\" + IISInstance + "\\Root";

            //Add the IIS virutal object to be deleted
            object[] oVirDir = new object[] { "IISWebVirtualDir", sPath };


            // "/" means the application is the site root. Its folder is the root folder itself, so
            // it is reported but not deleted.
            if (sPath == "/")
            {
                sPath = "";
                root = true;
            }
            else
            {
                // Makes sPath a relative folder under the root folder. For example, "store"
                // becomes "\store".
                sPath = "\\" + sPath;
            }

            IISReset(Server);

            DirectoryEntry newEntry = new System.DirectoryServices.DirectoryEntry(rootPath);

            //directory of the virtual directory's files and subfolders
            DirectoryInfo di = new DirectoryInfo(newEntry.Properties["Path"].Value.ToString() + sPath);


            if (root)
            {
                Console.WriteLine("Directory is root of IIS you must manually delete all files and folders...");

            }
            else
            {
                // Removes the IISWebVirtualDir child named oVirDir[1] under the root entry. This
                // happens outside the inner try, so a failure here is caught by
                // DeleteApplications.
                newEntry.Invoke("Delete", oVirDir);

                try
                {
                    // Access rules for BUILTIN\Users are purged on the folder before it is deleted
                    // recursively. Any failure in these steps is reported in red and the caller
                    // moves on.
                    DirectorySecurity ds = Directory.GetAccessControl(di.FullName);
                    // Get the SID for BUILTIN\Users
                    System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
                    // Remove all access rules for that SID
                    ds.PurgeAccessRules(sid);
                    // Set the new access settings on the item:
                    System.IO.Directory.SetAccessControl(di.FullName, ds);

                    Console.WriteLine("deleting (" + newEntry.Properties["Path"].Value.ToString() + sPath + ") directory and it's files");
                    di.Delete(true);
                }

                catch (Exception ee)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Problem deleting " + di.FullName + " and its children :" + ee.Message);
                    Console.WriteLine("Continuing on, but you should investigate this and try to remove the directory yourself.");
                    Console.ForegroundColor = ConsoleColor.White;
                }

            }
        }

        /// <summary>
        /// Every field of siteConfig whose value is a COM object is treated as a resource and
        /// deleted by name. A failure on one resource is ignored and the loop goes on.
        /// </summary>
        private void DeleteLocalResources()
        {
            try
            {

                Console.WriteLine("\nDeleting the site's local resources...\n");



                foreach (ADODB.Field field in siteConfig.Fields)
                {
                    if (field.Value.GetType().IsCOMObject)
                    {
                        try
                        {
                            siteConfig.DeleteComponentConfig(field.Name);

                            Console.WriteLine("Deleted resource " + field.Name);
                        }
                        catch { }
                    }

                }
            }
            catch (Exception er)
            {
                Console.WriteLine("Unable to delete local resources: " + er.Message);
            }
        }




        /// <summary>
        /// Removes global resources whose names contain the site name as a substring, using
        /// case-sensitive ordinal-free IndexOf matching.
        /// </summary>
        private void DeleteGlobalResources()
        {

            try
            {
                Console.WriteLine("\nDeleting the site's global resources...\n");

                // Resources are enumerated through this separate object, but deleted through
                // oGlbCfg.
                IGlobalConfig2 g = new GlobalConfig2();
                g.GetGlobalResources();

                g.Initialize("");
                ADODB.Fields f = g.Fields;

                // The other sites whose names contain this site's name; a resource that holds one
                // of those names belongs to that site.
                ArrayList longerSites = new ArrayList();
                foreach (ADODB.Field site in g.Sites().Fields)
                {
                    // For example, when deleting Shop, a site named ShopB2B is collected here.
                    if (site.Value.ToString() != sitename && site.Value.ToString().IndexOf(sitename) > -1)
                        longerSites.Add(site.Value.ToString());
                }

                foreach (ADODB.Field field in f)
                {
                    bool otherSite = false;
                    foreach (string longerSite in longerSites)
                        otherSite = otherSite || field.Name.IndexOf(longerSite) > -1;

                    // Any global resource whose name contains the site name as a substring is
                    // deleted, unless it holds the name of another site that contains this one.
                    if (field.Name.IndexOf(sitename) > -1 && !otherSite)
                    {
                        try
                        {
                            oGlbCfg.DeleteServiceConfig(field.Name);
                            Console.WriteLine("Deleted the global resource " + field.Name);
                        }
                        catch (Exception er) { Console.ForegroundColor = ConsoleColor.Red; Console.WriteLine("Problem deleting global resource " + field.Name + " the issue was " + er.Message); Console.ForegroundColor = ConsoleColor.White; }
                    }
                }



            }
            catch (Exception er) { Console.WriteLine("Unable to delete global resources: " + er.Message); }
        }


        /// <summary>
        /// Removes the site entry last, after all of its parts. A failure is only printed.
        /// </summary>
        private void DeleteCSSite()
        {
            try
            {
                Console.WriteLine("Deleting the site...\n");
                oGlbCfg.DeleteSiteConfig(sitename);
                Console.WriteLine("Deleted the site.");
            }
            catch (Exception er) { Console.WriteLine("Unable to delete the site: " + er.Message); }

        }

        /// <summary>
        /// Runs iisreset.exe against the given machine and echoes its output. Quotes are removed
        /// from the name, which is then wrapped in quotes so it forms one argument.
        /// </summary>
        private void IISReset(string Server)
        {

            string commandLine = "\"" + (Server ?? "").Replace("\"", "") + "\"";
            ProcessStartInfo ProcessInfo = new ProcessStartInfo("iisreset.exe");
            ProcessInfo.Arguments = commandLine;
            ProcessInfo.RedirectStandardOutput = true;
            ProcessInfo.UseShellExecute = false;
            Process process = Process.Start(ProcessInfo);
            // Reading all of the output before WaitForExit keeps the child from blocking on a full
            // output pipe.
            Console.Write(process.StandardOutput.ReadToEnd());
            process.WaitForExit();
        }



        /// <summary>
        /// Terminates every session whose current database is DbName, so the DROP that follows is
        /// not blocked by open connections.
        /// </summary>
        private void KillActiveDBConnections(string datasource, string DbName)
        {
            // create the connection object 
            SqlConnection connSQL = null;
            // create the command object 
            SqlCommand cmdSQL = null;

            //create a connection for dataread to kill connections on other.
            SqlDataReader readerSql = null;
            // A second connection is needed because, without multiple active result sets, connSQL
            // cannot run KILL commands while readerSql is still open on it.
            SqlConnection connSQLkill = null;
            SqlDataReader drSQL = null;

            //select all connections from a database
            string strSQL = "SELECT  spid FROM master.dbo.sysprocesses WHERE DB_NAME(dbid) = @dbName";



            try
            {
                // initialize the connection object 
                connSQL = new
                System.Data.SqlClient.SqlConnection("Data Source=" + datasource + ";Initial Catalog=master;Integrated Security=SSPI");

                //initialize the connection object for killing the selected connections
                connSQLkill = new
                System.Data.SqlClient.SqlConnection("Data Source=" + datasource + ";Initial Catalog=master;Integrated Security=SSPI");

                //open the connections
                connSQL.Open();
                connSQLkill.Open();

                // initialize the command object 
                cmdSQL = new SqlCommand(strSQL, connSQL);
                // The database name is passed as a parameter rather than placed in the SQL text,
                // and null becomes DBNull.
                cmdSQL.Parameters.AddWithValue("@dbName", (object)DbName ?? DBNull.Value);

                // specify the type as text 
                cmdSQL.CommandType = CommandType.Text;

                // execute the SQL statement 
                readerSql = cmdSQL.ExecuteReader();

                //loop thought all active connections and kill them
                while (readerSql.Read())
                {
                    // A failed KILL, such as on a session that has already ended, is printed and
                    // the loop moves on to the next spid.
                    try
                    {

                        // set the SQL string
                        strSQL = "kill " + readerSql.GetValue(0);

                        // initialize the command object 
                        cmdSQL = new SqlCommand(strSQL, connSQLkill);

                        // execute the SQL statement 
                        drSQL = cmdSQL.ExecuteReader();
                    }

                    catch (Exception er)
                    {
                        Console.WriteLine(er.Message);
                    }
                    finally
                    {
                        if (drSQL != null)
                            drSQL.Close();
                    }
                }


            }
            catch (Exception er)
            {
                Console.WriteLine(er.Message);
            }
            finally
            {
                if (readerSql != null)
                    readerSql.Close();
                if (connSQL != null)
                    connSQL.Close();
                if (connSQLkill != null)
                    connSQLkill.Close();
            }
            // Printed after the cleanup whether or not the query or the kills succeeded.
            Console.WriteLine("killed all active connection to Data Source=" + datasource + " Initial Catalog=" + DbName);
        }


        /// <summary>
        /// Releases the runtime callable wrapper of a configuration object and suppresses its
        /// finalizer.
        /// </summary>
        private static void ReleaseCOMObject(object COMObject)
        {
            if (COMObject != null)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(COMObject);

                // Marshal.ReleaseComObject is changesthe transparent proxy to null
                // Since its null, it cannot be used to call currectly call
                // IUnknown::Release() (so it would leak).  
                // We need to use the Marshal.ReleaseComObject() otherwise the next
                // line leaks the Srv RCW
                System.GC.SuppressFinalize(COMObject);

            }

            COMObject = null;
        }


    }
}
