using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VideoOS.CCure9k.Client.Exceptions;
using VideoOS.CCure9k.Client.Model;
using VideoOS.CCure9k.Client.Model.Enums;
using Xunit;

namespace VideoOS.CCure9k.Client.Tests
{
    public class CCureWebClientTests
    {
        [Fact]
        public async Task SignsInThroughTheClientIdFallbackSignsInAgainAfterA401AndRefusesAWrongPassword()
        {
            await using var host = await VictorWebServiceHost.StartAsync();
            using (var client = host.CreateClient()) {
                await client.LoginAsync();
                Assert.NotEmpty(await client.GetReportsAsync());

                await host.RestartAsync(); // the session is gone: the next call is refused with 401 and the client signs in again
                Assert.NotEmpty(await client.GetReportsAsync()); // sent again with the new token

                int refusals = 2;
                host.Refuse = request => request.Path.Value.EndsWith("/GetReports") && Interlocked.Decrement(ref refusals) >= 0 ? 401 : null;
                Assert.NotEmpty(await client.GetReportsAsync()); // refused twice: signed in twice, and sent after each
                // With three refusals the call must fail with the 401. Together with the case
                // above, this holds the client to three sends per call: two refusals are
                // outlasted, three are not.
                refusals = 3;
                var stillRefused = await Assert.ThrowsAsync<HttpResponseException>(() => client.GetReportsAsync());
                Assert.Equal(401, (int) stillRefused.HttpResponseMessage.StatusCode);
                // Cleared before LogoutAsync, because the counter can still be non-negative and
                // the hook would keep answering for this host.
                host.Refuse = null;
                await client.LogoutAsync();
            }

            using (var refused = host.CreateClient("wrong")) {
                // A wrong password at sign-in must surface as a 400 in HttpResponseException.
                var error = await Assert.ThrowsAsync<HttpResponseException>(() => refused.LoginAsync());
                Assert.Equal(400, (int) error.HttpResponseMessage.StatusCode);
            }
        }

        [Fact]
        public async Task ReadsTheCatalogues()
        {
            await using var host = await VictorWebServiceHost.StartAsync();
            using var client = host.CreateClient();
            await client.LoginAsync();

            // The versions map is keyed by "webServiceVersion" and holds the version the host was
            // started with.
            Assert.Equal(VictorWebServiceHost.V2, (await client.GetVersionsAsync())["webServiceVersion"]);
            Assert.Equal("Door", (await client.GetObjectTypesAsync())[CCureObjectTypes.Door]);
            Assert.Contains(CCureJournalTypes.CardAdmitted, (await client.GetJournalTypesAsync()).Keys);
            // Single requires exactly one action whose type names include DoorUnlock.
            var unlock = (await client.GetActionsAsync()).Single(a => a.ActionTypeFullNames.Contains(CCureActionTypes.DoorUnlock));
            Assert.Equal(CCureObjectTypes.Door, unlock.ActionProperties["TargetType"]);
            Assert.Contains("Journal Report", await client.GetReportsAsync());
            Assert.Contains("InReaderID", await client.GetSchemaAsync(CCureObjectTypes.Door));
        }

        [Fact]
        public async Task ReadsTheVersionAtSignInWhenCCureWasUnreachableAtFirst()
        {
            // Starts and disposes a host only to learn a free port. Nothing then listens there,
            // and the client is built against it.
            var gone = await VictorWebServiceHost.StartAsync();
            await gone.DisposeAsync();
            using var client = gone.CreateClient(); // nothing answers on its port yet

            // A new host on the same port. The client must read the API version during LoginAsync,
            // since it could not reach the service when it was built.
            await using var host = await VictorWebServiceHost.StartAsync(VictorWebServiceHost.V2, gone.Port);
            await client.LoginAsync();
            Assert.True(client.IsAPIv2);
        }

        [Theory]
        [InlineData(VictorWebServiceHost.V1)]
        [InlineData(VictorWebServiceHost.V2)]
        public async Task QueriesObjectsOnBothApiVersions(string version)
        {
            await using var host = await VictorWebServiceHost.StartAsync(version);
            using var client = host.CreateClient();
            await client.LoginAsync();
            Assert.Equal(version == VictorWebServiceHost.V2, client.IsAPIv2);

            var byCriteria = new CCureQueryParams { TypeFullName = CCureObjectTypes.Personnel, PageSize = 2, PageNumber = 2 };
            byCriteria.AddEqualsClause("Disabled", "false");
            Assert.Equal("Brown, Bob", Assert.Single(await client.QueryObjectsAsync<CCurePersonnel>(byCriteria)).Name);
            Assert.Equal(3, await client.QueryObjectCountAsync(new CCureQueryParams { TypeFullName = CCureObjectTypes.Personnel }));

            var door = Assert.IsType<CCureDoor>(await client.GetObjectByID(20, CCureObjectTypes.Door));
            Assert.Equal(10, door.InReaderID);
            Assert.Equal(CCureMonitorStateDoor.Locked, door.MonitorState);

            Assert.Equal(5, (await client.QueryObjectsByTypeAsync<CCureReader>(CCureObjectTypes.Reader)).Count);

            for (int i = 0; i < 101; i++) {
                await client.PersistObjectAsync(new CCureActionBody { Type = CCureObjectTypes.Credential, PropertyNames = { }, PropertyValues = { } });
            }

            var all = await client.QueryAllObjectsAsync<CCureCredential>(null);
            Assert.Equal(103, all.Select(c => c.ObjectID).Distinct().Count());
        }

        [Fact]
        public async Task ExecutesAnActionAndPersistsAnObject()
        {
            await using var host = await VictorWebServiceHost.StartAsync();
            using var client = host.CreateClient();
            await client.LoginAsync();

            await client.ExecuteActionAsync(CCureActionTypes.DoorUnlock, TargetBody(CCureObjectTypes.Door, 20));
            Assert.Equal(CCureMonitorStateDoor.Closed, (await client.QueryObjectByID<CCureDoor>(20)).MonitorState);

            // An unlock aimed at an Input instead of a Door must be refused.
            await Assert.ThrowsAsync<HttpResponseException>(() => client.ExecuteActionAsync(CCureActionTypes.DoorUnlock, TargetBody(CCureObjectTypes.Input, 30)));

            await client.PersistObjectAsync(new CCureActionBody {
                                                                    Type = CCureObjectTypes.Personnel,
                                                                    PropertyNames = new() { "FirstName", "LastName" },
                                                                    PropertyValues = new() { "Eve", "Adams" }
                                                                });
            var query = new CCureQueryParams { TypeFullName = CCureObjectTypes.Personnel };
            query.AddEqualsClause("Name", "Adams, Eve");
            Assert.Single(await client.QueryObjectsAsync<CCurePersonnel>(query));
        }

        /// <summary>
        /// PropertyNames and PropertyValues pair up by index. The target id is sent as a string.
        /// NotificationTests reuses this as well.
        /// </summary>
        internal static CCureActionBody TargetBody(string targetType, int targetId)
        {
            return new CCureActionBody {
                                           SourceName = CCureWebClient.ClientName,
                                           PropertyNames = new() { "TargetType", "TargetID" },
                                           PropertyValues = new() { targetType, targetId.ToString() }
                                       };
        }
    }
}
