/*
 * Tests of credential-holder search, lookup, portrait and creation against a PluginHost whose
 * system has been connected first. A Search helper reduces results to holder names so each case
 * compares plain string arrays. One case makes the service refuse some requests through
 * host.CCure.Refuse to check that search still works, and creation is checked by awaiting the
 * ACMSCredentialHolder the plugin reports.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Calbevia.ACMServer.Plugins;
using CCure9kAcmServerPlugin.Identifiers;
using VideoOS.CCure9k.Client;
using Xunit;

namespace CCure9kAcmServerPlugin.Tests
{
    [Collection("Plugin")]
    public class CredentialHolderTests
    {
        /// <summary>
        /// Personnel object 100 as an ACM unit id.
        /// </summary>
        private static readonly string JohnDoe = UnitIdentifier.ToACMSId(CCureObjectTypes.Personnel, 100);

        /// <summary>
        /// A limit of 0, the default, is passed through as is; only the names of the results are
        /// kept.
        /// </summary>
        private static string[] Search(PluginHost host, string searchString, int limit = 0)
        {
            var results = host.System.CredentialHolderManager.SearchCredentialHolders(new ACMSSearchCredentialHoldersFilter { SearchString = searchString, SearchLimit = limit });
            return results.SearchResults.Select(r => r.Name).ToArray();
        }

        [Fact]
        public async Task SearchesByNameCardNumberAndRoleWithALimit()
        {
            await using var host = await PluginHost.StartAsync();
            host.System.Connect();
            Assert.True(host.System.CredentialHolderSearchSupported);

            // Lower-case "doe" must find "Doe, John", so name matching ignores case.
            Assert.Equal(new[] { "Doe, John" }, Search(host, "doe"));
            Assert.Equal(new[] { "Smith, Anna" }, Search(host, "654321"));
            Assert.Equal(new[] { "Brown, Bob" }, Search(host, "contractor"));
            Assert.Equal(new[] { "Smith, Anna" }, Search(host, "manager")); // description
            // An empty search string with limit 2 returns exactly two holders, and the result is
            // flagged as partial.
            Assert.Equal(2, Search(host, "", 2).Length);
            Assert.True(host.System.CredentialHolderManager.SearchCredentialHolders(new ACMSSearchCredentialHoldersFilter { SearchString = "", SearchLimit = 2 }).PartialResult);
            Assert.Empty(Search(host, "nobody"));

            // Refuse returns a status code for a request, here 500 for requests whose type is the
            // personnel type, and null to let every other request through.
            host.CCure.Refuse = request => request.Query["type"] == CCureObjectTypes.PersonnelType ? 500 : null;
            Assert.Equal(new[] { "Doe, John" }, Search(host, "doe")); // the roles can't be read: the search goes on without them
        }

        [Fact]
        public async Task GetsAHolderWithCardsRoleOperatorAndPortrait()
        {
            await using var host = await PluginHost.StartAsync();
            host.System.Connect();

            var holder = host.System.CredentialHolderManager.GetCredentialHolder(JohnDoe);
            Assert.Equal("Doe, John", holder.Name);
            // The role list and the CardNumbers and OperatorName properties all come with a single
            // GetCredentialHolder call.
            Assert.Equal(new[] { "Employee" }, holder.CredentialHolderRoles);
            Assert.Contains(holder.Properties, p => p.Key == "CardNumbers" && p.Value == "123456");
            Assert.Contains(holder.Properties, p => p.Key == "OperatorName" && p.Value == "Jane Operator");
            // An id that is not a holder id gives null rather than an exception.
            Assert.Null(host.System.CredentialHolderManager.GetCredentialHolder("not-a-holder-id"));

            var image = host.System.CredentialHolderManager.GetCredentialHolderImage(JohnDoe);
            using (var portrait = new MemoryStream())
            {
                image.Image.CopyTo(portrait);
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, portrait.ToArray().Take(2)); // a JPEG
            }
        }

        [Fact]
        public async Task CreatesAHolderAndReportsTheChange()
        {
            await using var host = await PluginHost.StartAsync();
            host.System.Connect();

            // Creation reports back only through an event; the holder's name is built as last
            // name, comma, first name.
            host.System.CredentialHolderManager.CreateCredentialHolder("Eve", "Adams");

            var created = await host.Next<ACMSCredentialHolder>(h => h.Name == "Adams, Eve");
            // The reported id must work for a lookup straight away, and a search must find the new
            // holder.
            Assert.Equal(created.Id, host.System.CredentialHolderManager.GetCredentialHolder(created.Id).Id);
            Assert.Equal(new[] { "Adams, Eve" }, Search(host, "adams"));
        }
    }
}
