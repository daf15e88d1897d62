/*
 * Runs ImportInventory.exe in a Sandbox and judges the outcome by the printed text alone: the
 * finished line, a line-numbered error, or the usage text.
 */
using Xunit;

namespace Tests
{
    public class ImportInventoryTests
    {
        const string Finished = "Finished importing inventory catalog...";

        [Fact]
        public void WellFormedFileIsImported()
        {
            Sandbox sandbox = new Sandbox();
            sandbox.Write("inventory.xml", "<InventoryCatalog name=\"Alpha\" />");

            string output = sandbox.Run("ImportInventory.exe", "Alpha inventory.xml");

            Assert.Contains(Finished, output);
            Assert.DoesNotContain("Line number", output);
        }

        [Fact]
        public void MalformedFilePrintsTheLineOfTheFault()
        {
            Sandbox sandbox = new Sandbox();
            sandbox.Write("inventory.xml", "<InventoryCatalog>\n<Sku>\n</InventoryCatalog>\n");

            string output = sandbox.Run("ImportInventory.exe", "Alpha inventory.xml");

            Assert.Contains("Line number: 3 Error message: ", output);
        }

        [Theory]
        [InlineData("Gamma inventory.xml")]
        [InlineData("Alpha inventory.xml policy.txt")]
        public void UnknownSiteOrPolicyThatIsNotXmlStopsTheImport(string arguments)
        {
            Sandbox sandbox = new Sandbox();
            sandbox.Write("inventory.xml", "<InventoryCatalog />");
            sandbox.Write("policy.txt", "not a policy");

            string output = sandbox.Run("ImportInventory.exe", arguments);

            Assert.DoesNotContain(Finished, output);
        }

        [Theory]
        [InlineData("")]
        [InlineData("/? Alpha inventory.xml")]
        public void UsageIsPrinted(string arguments)
        {
            string output = new Sandbox().Run("ImportInventory.exe", arguments);

            Assert.StartsWith("Used to import a inventory catalog", output);
        }
    }
}
