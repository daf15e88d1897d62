/*
 * Runs DeleteSite.exe against a fresh Sandbox store and checks the printed text and the store file
 * afterwards. The site is either named as an argument or, when the argument is empty, picked from
 * a numbered list read from standard input.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class DeleteSiteTests
    {
        [Fact]
        public void NamedSiteIsDeletedWithItsGlobalResources()
        {
            Sandbox sandbox = new Sandbox();
            // Alphabet and Profiles-Alphabet share the prefix Alpha, so they must survive to show
            // that only the whole name matches.
            sandbox.Write("store.xml", Sandbox.StoreText.Replace("</store>", "<resource name=\"Profiles-Alphabet\" /><site name=\"Alphabet\" /></store>"));

            string output = sandbox.Run("DeleteSite.exe", "Alpha");

            Assert.Contains("Internet services successfully restarted on web1", output);
            Assert.Contains("Deleted the site.", output);
            // Cutting out Alphabet first lets this check that Profiles-Alpha, Alpha-Marketing and
            // the Alpha site are all gone.
            Assert.DoesNotContain("Alpha", sandbox.Store.Replace("Alphabet", ""));
            Assert.Contains("<site name=\"Beta\">", sandbox.Store);
            Assert.Contains("Profiles-Beta", sandbox.Store);
            Assert.Contains("Profiles-Alphabet", sandbox.Store);
        }

        [Fact]
        public void UnknownSitePrintsOnlyTheErrorAndChangesNothing()
        {
            Sandbox sandbox = new Sandbox();
            string before = sandbox.Store;

            string output = sandbox.Run("DeleteSite.exe", "Gamma");

            // The whole output must be one line that names Gamma and ends with a newline.
            Assert.Matches("^[^\n]*Gamma[^\n]*\n$", output);
            Assert.Equal(before, sandbox.Store);
        }

        [Fact]
        public void SiteWithADatabaseStaysWhenNoSqlServerAnswers()
        {
            Sandbox sandbox = new Sandbox();
            string before = sandbox.Store;

            // Beta's only resource holds a catalog database on localhost, which no server answers
            // here.
            sandbox.Run("DeleteSite.exe", "Beta");

            Assert.Equal(before, sandbox.Store);
        }

        [Fact]
        public void PickedSiteIsDeletedAfterARejectedEntry()
        {
            Sandbox sandbox = new Sandbox();

            // The x is rejected, so the list is printed again before 0 picks Alpha, the first site
            // in store order.
            string output = sandbox.Run("DeleteSite.exe", "", "x\n0\n");

            Assert.Contains("(x) does not correspond to a Commerce Site", output);
            Assert.Equal(2, Regex.Matches(output, @"\(0\) Alpha\n\(1\) Beta\n").Count);
            Assert.Contains("Deleting Alpha...", output);
            Assert.DoesNotContain("Alpha", sandbox.Store);
        }

        /// <summary>
        /// 99999 is above 32767, the largest Int16. Empty input ends at once, so the prompt appears
        /// only once.
        /// </summary>
        [Theory]
        [InlineData("99999\n", "Value was either too large or too small for an Int16.")]
        [InlineData("", "Select a number")]
        public void OverflowOrEndOfInputEndsTheListWithNoDeletion(string input, string printedOnce)
        {
            Sandbox sandbox = new Sandbox();
            string before = sandbox.Store;

            string output = sandbox.Run("DeleteSite.exe", "", input);

            Assert.Single(Regex.Matches(output, Regex.Escape(printedOnce)));
            Assert.Equal(before, sandbox.Store);
        }
    }
}
