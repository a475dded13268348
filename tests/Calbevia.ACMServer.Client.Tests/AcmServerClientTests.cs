/*
 * Exercises the ACM Server client against an AcmServerHost, whose CCure property reaches the
 * backing service host. It covers authentication and token renewal, discovery of definitions,
 * icons and properties, the system lifecycle, commands and states, events, credential holders and
 * alarms. Each test starts its own host and client. Asynchronous results arrive through the
 * client's events, which the local Next turns into tasks, and these are created before the call
 * that causes them so no report is missed. The "ACM Server" collection keeps the tests from
 * running in parallel with each other.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Calbevia.ACMServer.Plugins;
using Xunit;

namespace Calbevia.ACMServer.Client.Tests
{
    [Collection("ACM Server")]
    public class AcmServerClientTests
    {
        /// <summary>
        /// Identifiers spelled out as raw strings: door 20 and the unlock action type.
        /// </summary>
        private const string FrontDoor = "CCURE-V1-Object-SoftwareHouse.NextGen.Common.SecurityObjects.Door:20";
        private const string Unlock = "CCURE-V1-ActionType-SoftwareHouse.NextGen.Common.Actions.UnLockDoor";

        private static async Task<T> Next<T>(Action<EventHandler<T>> subscribe, Func<T, bool> condition, double seconds = 20)
        {
            // RunContinuationsAsynchronously keeps the awaiting test from resuming on the thread
            // that raised the event.
            var received = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            subscribe((sender, args) =>
            {
                // Only the first matching args complete the task; TrySetResult ignores later
                // matches instead of throwing.
                if (condition(args))
                {
                    received.TrySetResult(args);
                }
            });
            // WaitAsync throws TimeoutException when nothing matches within the given seconds, 20
            // by default.
            return await received.Task.WaitAsync(TimeSpan.FromSeconds(seconds));
        }

        [Fact]
        public async Task AuthenticatesRenewsTheTokenWhenRefusedAndTypesAWrongPassword()
        {
            await using var host = await AcmServerHost.StartAsync();
            var client = host.CreateClient();
            int renewed = 0;
            // Counts renewals, one per token the client obtains.
            client.OnAuthenticationTokenRenewed += (sender, e) => renewed++;

            Assert.Single(await client.PluginDefinitionsGet()); // refused with 401 at first: the client gets a token
            await host.RestartAsync();
            Assert.Single(await client.PluginsGet()); // the restarted server refuses the old token
            // Two renewals: one when the first call is refused, one after the restart.
            Assert.Equal(2, renewed);

            // A client with a wrong password cannot renew its way in, so the call throws
            // ACMServerUnauthorizedException.
            await Assert.ThrowsAsync<ACMServerUnauthorizedException>(() => host.CreateClient("wrong").PluginsGet());
        }

        [Fact]
        public async Task DiscoversDefinitionsPluginsIconsAndValidatesProperties()
        {
            await using var host = await AcmServerHost.StartAsync();
            var client = host.CreateClient();

            // Assert.Single checks that exactly one definition exists and returns it for the id
            // checks below.
            var definition = Assert.Single(await client.PluginDefinitionsGet());
            Assert.Equal("Tyco", (await client.PluginDefinitionGetById(definition.Id)).Manufacturer);
            var plugin = Assert.Single(await client.PluginsGet());
            Assert.Equal(definition.Id, ((ACMSPlugin) await client.PluginGetById(plugin.Id)).PluginDefId);
            Assert.Equal(8, ((ACMSPlugin) plugin).PropertyDefinitions.Count());

            // Eleven icons are listed in all; the plug-in's own list is then searched for
            // Event.png.
            Assert.Equal(11, (await client.PluginGetIcons()).Count());
            var icon = (await client.PluginGetIcons(plugin.Id)).First(i => i.Key == "Event.png");
            Assert.Null(icon.Icon); // a listed icon carries no image: it is read by its key
            using (var stream = await client.PluginGetIconById(plugin.Id, icon.Key))
            {
                Assert.Equal(0x89, stream.ReadByte()); // a PNG
            }

            // The host's property set validates, but the same set with a wrong password fails, so
            // validation checks the credentials and not only their form.
            Assert.True((await client.PluginPostValidateProperties(plugin.Id, host.SystemProperties())).ValidatedOk);
            Assert.False((await client.PluginPostValidateProperties(plugin.Id, host.SystemProperties("wrong"))).ValidatedOk);
            // Init and Close are only checked to complete without throwing.
            await client.PluginInit(plugin.Id);
            await client.PluginClose(plugin.Id);

            // GetConfigurations reports the server's host name and lists the one plug-in
            // definition.
            var configuration = await client.GetConfigurations();
            Assert.Equal("127.0.0.1", configuration.HostName);
            Assert.Equal(definition.Id, Assert.Single(configuration.Plugins).Id);
        }

        [Fact]
        public async Task ManagesSystemsAndFetchesTheirConfiguration()
        {
            await using var host = await AcmServerHost.StartAsync();
            var client = host.CreateClient();
            // Creates and connects a system and returns the id the rest of the test uses.
            var systemId = await host.CreateConnectedSystemAsync(client);

            Assert.Contains(await client.SystemsGet(), s => s.Id == systemId);
            Assert.True((await client.SystemGetById(systemId)).CredentialHolderSearchSupported);

            // The task, and its handler, exist before the fetch starts, and it completes on the
            // first status that carries a configuration.
            var fetched = Next<ACMSFetchConfigurationStatusChangedEventArgs>(h => client.OnFetchConfigurationStatusChanged += h, s => s.Configuration != null);
            await client.SystemStartFetchConfiguration(systemId);
            var configuration = (await fetched).Configuration;
            Assert.Contains(configuration.Units, u => u.Id == FrontDoor);

            // SystemInit with null, applying the fetched configuration and cancelling a finished
            // fetch must each complete without error.
            await client.SystemInit(systemId, null);
            await client.SystemPostApplyConfiguration(systemId, configuration);
            await client.SystemCancelFetchConfiguration(systemId);

            var personalized = Next<ACMSFetchPersonalizedConfigurationStatusChangedEventArgs>(h => client.OnFetchPersonalizedConfigurationStatusChanged += h, s => s.Configuration != null);
            // The config version string passes through unchanged and comes back in the status
            // report with the user name.
            Assert.True(await client.SystemStartFetchPersonalizedConfiguration(systemId, "operator", "operator-pass", "1.0.0+build 5"));
            var personalizedStatus = await personalized;
            Assert.Equal(("operator", "1.0.0+build 5"), (personalizedStatus.UserName, personalizedStatus.ConfigVersion));
            await client.SystemCancelFetchPersonalizedConfiguration(systemId, "operator");

            // Disabling the door and the DoorHeld event type, then signalling a configuration
            // update, must all be accepted before disconnect and close.
            await client.OperationableInstanceEnabledStateChanged(systemId, new[] { Tuple.Create(FrontDoor, false) });
            await client.EventTypeEnabledStateChanged(systemId, new[] { Tuple.Create("EventCCureDoorHeld", false) });
            await client.SystemOnConfigurationUpdate(systemId);
            await client.SystemDisconnect(systemId);
            await client.SystemClose(systemId);
            // After SystemClose the server no longer knows the system, so reading it throws
            // ACMServerSideException.
            await Assert.ThrowsAsync<ACMServerSideException>(() => client.SystemGetById(systemId));
        }

        [Fact]
        public async Task ExecutesCommandsReadsStatesAndReceivesEvents()
        {
            await using var host = await AcmServerHost.StartAsync();
            var client = host.CreateClient();
            var systemId = await host.CreateConnectedSystemAsync(client);
            var fetched = Next<ACMSFetchConfigurationStatusChangedEventArgs>(h => client.OnFetchConfigurationStatusChanged += h, s => s.Configuration != null);
            await client.SystemStartFetchConfiguration(systemId);
            await client.SystemPostApplyConfiguration(systemId, (await fetched).Configuration);

            // Personalized login is supported: operator-pass is accepted and a wrong password
            // refused.
            Assert.True(await client.PersonalizedLoginSupportedGet(systemId));
            Assert.True(await client.ValidateUserCredentials(systemId, "operator", "operator-pass"));
            Assert.False(await client.ValidateUserCredentials(systemId, "operator", "wrong"));

            // Attached before the command, so the door's state report cannot arrive before the
            // handler.
            var unlocked = Next<ACMSStatesChangedEventArgs>(h => client.OnStatesChanged += h, e => e.ACStates.Any(s => s.OperationableInstanceId == FrontDoor));
            // Executed reports that the command was accepted; the state change arrives separately
            // and is awaited next.
            Assert.True((await client.SystemPostExecuteCommand(systemId, FrontDoor, Unlock)).Executed);
            await unlocked;
            var state = Assert.Single(await client.SystemPostGetStates(systemId, new[] { FrontDoor }));
            Assert.Equal(ACMSBuiltInIconKeys.DoorClosedUnlocked, state.IconKey);
            // A personalized command with a wrong password is refused with Executed false.
            Assert.False((await client.SystemPostExecutePersonalizedCommand(systemId, FrontDoor, Unlock, "operator", "wrong")).Executed);

            await client.SystemClose(await host.CreateConnectedSystemAsync(client)); // closing another system keeps this one's events coming
            // This handler is attached after the other system was closed, so FrontDoor events must
            // still reach this client.
            var admitted = Next<ACMSEventsOccurredEventArgs>(h => client.OnEventsOccured += h, e => e.ACEvents.Any(ev => ev.SourceOperationableInstanceId == FrontDoor));
            // Hands the service host a card-admitted journal message for door 20 with card 123456.
            await host.CCure.HandJournalAsync("{\"MessageType\":\"CardAdmitted\",\"XmlMessage\":\"<LogMessage><Card>123456</Card></LogMessage>\","
                                              + "\"MessageObjects\":[{\"ClassType\":\"SoftwareHouse.NextGen.Common.SecurityObjects.Door\",\"ObjectID\":20}]}");
            Assert.Contains((await admitted).ACEvents, e => e.Properties.Any(p => p.Key == "CardNumbers" && p.Value == "123456"));
        }

        [Fact]
        public async Task PollsTheConnectionStateAndRecreatesASystemTheServerLost()
        {
            await using var host = await AcmServerHost.StartAsync();
            var client = host.CreateClient();
            // Both waits are set up before the system is created, because the connection report
            // and the ServerConnected event may arrive during creation.
            var connected = Next<ACMSSystemConnectionStateChangedEventArgs>(h => client.OnSystemConnectionStateChanged += h, e => e.Connected);
            var connectedEvent = Next<ACMSEventsOccurredEventArgs>(h => client.OnEventsOccured += h, e => e.ACEvents.Any(ev => ev.EventTypeId == "EventCCureServerConnected"));
            var systemId = await host.CreateConnectedSystemAsync(client);
            // The ids are compared only when a connection state comes back; a null state yields
            // Guid.Empty and fails the assert.
            Assert.Equal(systemId, (await client.SystemGetConnectionState(systemId)) != null ? systemId : Guid.Empty);
            await connected;
            await connectedEvent;

            await host.RestartAsync(); // the restarted server has lost the system
            await Assert.ThrowsAsync<ACMServerSideException>(() => client.SystemGetById(systemId));
            // Polls every 500 ms for up to 30 seconds, about 60 tries, until the client has
            // recreated the system under the same id.
            var until = DateTime.UtcNow.AddSeconds(30);
            ACMSSystem recreated = null;
            while (recreated == null && DateTime.UtcNow < until)
            {
                await Task.Delay(500);
                recreated = (await client.SystemsGet()).FirstOrDefault(s => s.Id == systemId);
            }

            Assert.NotNull(recreated);
        }

        [Fact]
        public async Task SearchesGetsCreatesCredentialHoldersAndPostsAlarmChanges()
        {
            await using var host = await AcmServerHost.StartAsync();
            var client = host.CreateClient();
            var systemId = await host.CreateConnectedSystemAsync(client);
            // Personnel 100, the holder the search and the reads below are checked against.
            const string johnDoe = "CCURE-V1-Object-SoftwareHouse.NextGen.Common.SecurityObjects.Personnel:100";

            // A search by card number with a limit of 10 must return exactly one result.
            var found = await client.SystemPostSearchCredentialHolders(systemId, new ACMSSearchCredentialHoldersFilter { SearchString = "123456", SearchLimit = 10 });
            Assert.Equal("Doe, John", Assert.Single(found.SearchResults).Name);
            var holder = await client.SystemGetCredentialHolder(systemId, johnDoe);
            Assert.Equal(new[] { "Employee" }, holder.CredentialHolderRoles);

            // The picture is read two ways, by the holder's picture key and by the holder id, and
            // both streams must start with the same byte.
            using (var byKey = await client.SystemGetCredentialHolderImage(systemId, holder.PictureKey))
            using (var byHolder = await client.SystemGetImageForCredentialHolder(systemId, johnDoe))
            {
                Assert.Equal(0xFF, byKey.ReadByte());
                Assert.Equal(0xFF, byHolder.ReadByte()); // a JPEG
            }

            // A created holder must be reported back through CredentialHoldersChanged in last,
            // first order: first name Ann, last name Lee gives "Lee, Ann".
            var created = Next<ACMSCredentialHoldersChangedEventArgs>(h => client.OnCredentialHoldersChanged += h, e => e.CredentialHolders.Any(c => c.Name == "Lee, Ann"));
            await client.SystemCreateCredentialHolder(systemId, "Ann", "Lee");
            await created;

            // Posting an InProgress alarm for XF event 300 must bring back an alarm change with
            // the Acknowledged state.
            var acknowledged = Next<ACMSAlarmChangedEventArgs>(h => client.OnAlarmChanged += h, e => e.Alarm.ExternalEventTypeId == "CCURE-V1-EventType-XFEvent-300");
            await client.SystemPostAlarmChanged(systemId, new ACMSAlarmChangedEventArgs(new ACMSAlarm { ExternalEventTypeId = "CCURE-V1-EventType-XFEvent-300", StateId = (int) ACMSAlarmStates.InProgress }));
            Assert.Equal(ACMSAlarmState.Acknowledged, (await acknowledged).Alarm.StateId);
        }
    }
}
