/*
 * Gives each test its own temporary folder holding store.xml from StoreText and runs a built tool
 * under mono there, returning only its standard output. Because ADMIN_STORE points at that copy,
 * the stubs' reads and deletions change only this folder, which Store reads back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A folder of its own with a copy of a small store; runs a built tool there with mono as a
    /// user does, with ADMIN_STORE set to the copy and stubs/ on PATH.
    /// </summary>
    class Sandbox
    {
        /// <summary>
        /// Alpha has a Mailer resource with a database and a Web resource on web1, and Beta has a
        /// Catalog database. Two of the global resources carry Alpha in their names and one carries
        /// Beta.
        /// </summary>
        public const string StoreText =
            "<store>" +
            "<resource name=\"Profiles-Beta\" />" +
            "<resource name=\"Profiles-Alpha\" />" +
            "<resource name=\"Alpha-Marketing\" />" +
            "<site name=\"Alpha\"><resource name=\"Mailer\"><property name=\"s_ResourceType\" value=\"DirectMailer\" />" +
            "<property name=\"connstr_db_dm\" value=\"Initial Catalog=DirectMailer;Data Source=localhost\" /></resource>" +
            "<resource name=\"Web\"><property name=\"s_ResourceType\" value=\"Address\" /><property name=\"s_WebServerMachine\" value=\"web1\" />" +
            "<property name=\"s_WebServerInstance\" value=\"1\" /><property name=\"s_VirtualRootName\" value=\"Alpha\" /></resource></site>" +
            "<site name=\"Beta\"><resource name=\"Catalog\"><property name=\"s_ResourceType\" value=\"Catalog\" />" +
            "<property name=\"connstr_db_Catalog\" value=\"Initial Catalog=Beta_catalog;Data Source=localhost\" /></resource></site>" +
            "</store>";

        /// <summary>
        /// This is the test assembly's folder, where the built tools are expected to sit.
        /// </summary>
        static readonly string Tools = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// A new GUID for each instance, written as 32 hex digits without hyphens, means no two
        /// instances share a folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public Sandbox()
        {
            Directory.CreateDirectory(Folder);
            Write("store.xml", StoreText);
        }

        public string Store
        {
            get { return File.ReadAllText(Path.Combine(Folder, "store.xml")); }
        }

        public void Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(Folder, name), text);
        }

        /// <summary>Runs the tool, writes the input and closes standard input; returns what it printed.</summary>
        public string Run(string tool, string arguments, string input = "")
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Tools, tool) + "\" " + arguments);
            info.WorkingDirectory = Folder;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["ADMIN_STORE"] = Path.Combine(Folder, "store.xml");
            // The stubs folder is four levels above the tool folder and comes first on PATH. The
            // colon is the Unix separator.
            info.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Tools, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process process = Process.Start(info))
            {
                // Closing standard input gives the tool end of input once the given text is used
                // up, so a prompt does not wait for ever.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Reading starts before the wait, so a tool that fills the output pipe cannot
                // block while this waits.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                // After 30000 ms the tool is killed and the test fails. Standard error is not
                // redirected, so it is never part of the returned text.
                if (!process.WaitForExit(30000))
                {
                    process.Kill();
                    Assert.Fail(tool + " did not end");
                }
                return output.Result;
            }
        }
    }
}
