/*
 * Command-line tool that imports an inventory XML file into a Commerce Server site. Main checks
 * the arguments, configures a CatalogSiteAgent from them, creates a catalog context and passes its
 * inventory context to ImportInventoryCatalog. That method starts the import and polls until it is
 * no longer in progress, then prints line-numbered errors if it failed. Any other argument shape
 * prints usage instead.
 */
using System;

using System.IO;
using CommerceServer.Core;
using CommerceServer.Core.Catalog;

namespace ImportInventory
{
    class Program
    {
        static void Main(string[] args)
        {
            // Needs at least a site name and a file path; "/?" as the first argument shows usage
            // instead.
            if(args != null && args.Length >= 2 && args[0] != "/?")
            {
                var agent = new CatalogSiteAgent();

                Console.WriteLine(string.Format(@"Importing inventory for site {0} using file {1}", args[0], args[1]));

                agent.SiteName = args[0];
                agent.IgnoreInventorySystem = false;

                // A third argument switches on full authorization checks against that AzMan policy
                // file; without it, the agent keeps its default authorization settings.
                if(args.Length >= 3)
                {
                    Console.WriteLine(string.Format("AzMan file provided {0}", args[2]));
                    agent.AuthorizationPolicyPath = args[2];
                    agent.AuthorizationMode = AuthorizationMode.FullCheck;
                }

                // The context is built from the agent, so every agent setting must be made before
                // this call.
                var context = CatalogContext.Create(agent);

                ImportInventoryCatalog(context.InventoryContext, args[1]);

                Console.WriteLine("Finished importing inventory catalog...");
            }
            else
            {
                PrintUsage();
            }
        }

        public static void ImportInventoryCatalog(CommerceServer.Core.Inventory.InventoryContext inventoryContext, string inventoryFile)
        {
            var inventoryImportOptions = new CommerceServer.Core.Inventory.InventoryImportOptions();

            inventoryImportOptions.Mode = ImportMode.Full;
            inventoryImportOptions.TransactionMode = TransactionMode.TransactionalForCatalog;
            inventoryImportOptions.Operation = ImportOperation.Import;
            inventoryImportOptions.ErrorThreshold = 100;
            inventoryImportOptions.ImportSchemaChanges = true;
            inventoryImportOptions.ExportReady = true;

            var inventoryProgress = inventoryContext.ImportXml(inventoryImportOptions, inventoryFile);

            // Polls every three seconds, and Refresh reloads Status on each pass.
            while (inventoryProgress.Status == CatalogOperationsStatus.InProgress)
            {
                System.Threading.Thread.Sleep(3000);
                inventoryProgress.Refresh();
            }

            // Only a Failed status prints errors; any other final status prints nothing here.
            if (inventoryProgress.Status == CatalogOperationsStatus.Failed)
            {
                foreach (CatalogError error in inventoryProgress.Errors)
                    Console.WriteLine(string.Format("Line number: {0} Error message: {1}", error.LineNumber, error.Message));
            }
        }

        public static void PrintUsage()
        {
            Console.WriteLine("Used to import a inventory catalog and update the associated AzMan file using the local API");
            Console.WriteLine();
            Console.WriteLine(@"ImportInventory.exe SiteName c:\inventory.xml [C:\inetpub\CSServices\SolutionStorefrontSite_CatalogWebService\CatalogAuthorizationStore.xml]");
        }
    }
}
