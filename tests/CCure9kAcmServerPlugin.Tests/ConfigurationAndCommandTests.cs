/*
 * xUnit tests, in the "Plugin" collection so they don't run in parallel with the other plugin
 * tests, that each start a PluginHost and drive its system's configuration and command managers.
 * Results are not returned by the calls under test but reported as events, so each test starts an
 * operation and then awaits host.Next with a predicate that picks the report it needs. The tests
 * cover a full fetch with progress, a refused login and two overlapping cancellations, a fetch for
 * a named user, and door commands run plainly and for a user.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Calbevia.ACMServer.Plugins;
using CCure9kAcmServerPlugin.Identifiers;
using VideoOS.CCure9k.Client;
using VideoOS.CCure9k.Client.Model;
using VideoOS.CCure9k.Client.Model.Enums;
using VideoOS.CCure9k.Client.Tests;
using Xunit;

namespace CCure9kAcmServerPlugin.Tests
{
    [Collection("Plugin")]
    public class ConfigurationAndCommandTests
    {
        /// <summary>
        /// Door object 20 and the door-unlock action, turned into the plugin's ACM ids; the command
        /// test also reads door 20 back from the service by that number.
        /// </summary>
        internal static readonly string FrontDoor = UnitIdentifier.ToACMSId(CCureObjectTypes.Door, 20);
        internal static readonly string Unlock = CommandIdentifier.ToACMSId(CCureActionTypes.DoorUnlock);

        [Fact]
        public async Task FetchesTheConfigurationWithProgressAndAppliesIt()
        {
            await using var host = await PluginHost.StartAsync();
            host.System.ConfigurationManager.StartFetchConfiguration(DateTime.UtcNow);
            // Reports without a configuration carry only progress; the one with a configuration
            // marks the end of the fetch.
            var ready = await host.Next<ACMSFetchConfigurationStatusChangedEventArgs>(s => s.Configuration != null);
            var configuration = ready.Configuration;

            // Needs at least one intermediate report, with progress strictly between 0 and 1 and
            // no configuration yet, ahead of the final one.
            Assert.Contains(host.Reports<ACMSFetchConfigurationStatusChangedEventArgs>(), s => s.Progress > 0 && s.Progress < 1 && s.Configuration == null);
            Assert.Equal(host.System.Id, ready.SystemId);
            Assert.Equal("127.0.0.1", configuration.Server.Id);
            Assert.Contains(configuration.UnitTypes, t => t.Id == UnitTypeIdentifier.ToACMSId(CCureObjectTypes.Door));
            Assert.Equal(FrontDoor, configuration.Units.Single(u => u.Name == "Front Door In Reader").ParentUnitId);
            Assert.DoesNotContain(configuration.Units, u => u.Name == "Spare Reader"); // a reader without a door goes
            Assert.Contains(configuration.CommandTypes, c => c.Id == Unlock);
            Assert.Contains(configuration.EventTypes, e => e.Id == EventTypeIdentifier.ToACMSId(CCureJournalTypes.CardAdmitted));
            // Journal type 300 must come through as an event type that keeps the name the service
            // gives it, not just the built-in journal types.
            Assert.Contains(configuration.EventTypes, e => e.Id == EventTypeIdentifier.ToACMSId(300) && e.Name == "Fire Alarm");
            Assert.Equal(ACMSBuiltInIconKeys.ControllerDisconnected, configuration.StateTypes.Single(t => t.Id == StateTypeIdentifier.StateTypeControllerOfflineId).IconKey);
            // Exactly one state type, the server-disconnected one, may sit in the not-connected
            // server category.
            Assert.Equal(new[] { StateTypeIdentifier.StateTypeServerDisconnectedId },
                         configuration.StateTypes.Where(t => t.Categories.Contains(ACMSBuiltInStateTypeCategories.ServerStatusConnectionNotConnected)).Select(t => t.Id));

            host.System.ConfigurationManager.ApplyConfiguration(configuration);
            Assert.Same(configuration, host.System.CurrentConfiguration);
            // Init with null drops the applied configuration, so CurrentConfiguration goes from
            // the applied object back to null.
            host.System.Init(null);
            Assert.Null(host.System.CurrentConfiguration);
        }

        [Fact]
        public async Task AFetchReportsAWrongPasswordAndACancel()
        {
            // The host starts with "wrong" as its argument, so this first fetch must end with a
            // login error rather than a configuration.
            await using var host = await PluginHost.StartAsync("wrong");
            host.System.SetProperties(new[] { new ACMSProperty("Username", "{ccureadmin}") }); // braces in the error's text, which is logged as it is
            host.System.ConfigurationManager.StartFetchConfiguration(DateTime.UtcNow);
            var failed = await host.Next<ACMSFetchConfigurationStatusChangedEventArgs>(s => !string.IsNullOrEmpty(s.ErrorMessage));
            Assert.StartsWith("Login Failed!", failed.ErrorMessage);

            // Puts back working properties for the host's port so the cancelled fetches below get
            // past login.
            host.System.SetProperties(PluginHost.Properties(host.CCure.Port));
            host.Clear();
            // The fetch is cancelled from another thread while it reports its first progress.
            // Before it ends, a new fetch for the same user starts; that one is cancelled once the old one has ended.
            Task cancelOld = null;
            // Declared as null first so the lambda can refer to itself when it unsubscribes.
            Action<ACMSSystem, ACMSFetchPersonalizedConfigurationStatusChangedEventArgs> cancelNewOnProgress = null;
            cancelNewOnProgress = (system, status) =>
            {
                if (system == host.System && status.Progress > 0)
                {
                    // Unsubscribes before blocking so later progress reports of the same fetch
                    // don't run this again.
                    ACMSSystemEvents.FetchPersonalizedConfigurationStatusChanged -= cancelNewOnProgress;
                    // cancelOld is set by the other handler before the personalized fetch starts,
                    // so it is not null here; waiting on it keeps this cancel from starting until
                    // the old fetch's cancel has finished.
                    cancelOld.Wait();
                    Task.Run(() => host.System.ConfigurationManager.CancelFetchPersonalizedConfiguration(VictorWebServiceHost.UserName));
                    host.Next<ACMSFetchPersonalizedConfigurationStatusChangedEventArgs>(s => !string.IsNullOrEmpty(s.ErrorMessage)).Wait();
                }
            };
            Action<ACMSSystem, ACMSFetchConfigurationStatusChangedEventArgs> cancelOnProgress = null;
            cancelOnProgress = (system, status) =>
            {
                if (system == host.System && status.Progress > 0)
                {
                    ACMSSystemEvents.FetchConfigurationStatusChanged -= cancelOnProgress;
                    // The cancel runs on another thread because this handler runs inside the
                    // fetch's own progress report; the handler then blocks until the cancelled
                    // fetch has reported its error.
                    cancelOld = Task.Run(() => host.System.ConfigurationManager.CancelFetchConfiguration());
                    host.Next<ACMSFetchConfigurationStatusChangedEventArgs>(s => !string.IsNullOrEmpty(s.ErrorMessage)).Wait();
                    ACMSSystemEvents.FetchPersonalizedConfigurationStatusChanged += cancelNewOnProgress;
                    host.System.ConfigurationManager.StartFetchPersonalizedConfiguration(VictorWebServiceHost.UserName, VictorWebServiceHost.Password, null, DateTime.UtcNow);
                    // Blocks until the new fetch reports anything, so the old fetch's handler
                    // doesn't return before the new fetch has begun.
                    host.Next<ACMSFetchPersonalizedConfigurationStatusChangedEventArgs>(s => true).Wait();
                }
            };
            ACMSSystemEvents.FetchConfigurationStatusChanged += cancelOnProgress;
            host.System.ConfigurationManager.StartFetchConfiguration(DateTime.UtcNow);
            var cancelled = await host.Next<ACMSFetchConfigurationStatusChangedEventArgs>(s => !string.IsNullOrEmpty(s.ErrorMessage));
            Assert.Equal("FetchConfiguration cancelled.", cancelled.ErrorMessage);
            // The personalized fetch must end with the same cancel message as the plain one.
            Assert.Equal("FetchConfiguration cancelled.", (await host.Next<ACMSFetchPersonalizedConfigurationStatusChangedEventArgs>(s => !string.IsNullOrEmpty(s.ErrorMessage), 30)).ErrorMessage);
            // After a pause, no late report may carry a configuration, i.e. neither cancelled
            // fetch finished anyway.
            await Task.Delay(500);
            Assert.DoesNotContain(host.Reports<ACMSFetchConfigurationStatusChangedEventArgs>(), s => s.Configuration != null);
        }

        [Fact]
        public async Task APersonalizedFetchReportsToItsUser()
        {
            await using var host = await PluginHost.StartAsync();
            // The start call itself returns true; the version "7" passed here must come back
            // unchanged in the report.
            Assert.True(host.System.ConfigurationManager.StartFetchPersonalizedConfiguration("operator", "operator-pass", "7", DateTime.UtcNow));

            var ready = await host.Next<ACMSFetchPersonalizedConfigurationStatusChangedEventArgs>(s => s.Configuration != null);
            Assert.Equal("operator", ready.UserName);
            Assert.Equal("7", ready.ConfigVersion);
            Assert.NotEmpty(ready.Configuration.Units);
        }

        [Fact]
        public async Task ExecutesCommandsPlainAndPersonalized()
        {
            await using var host = await PluginHost.StartAsync();
            await host.ConfigureAndConnectAsync();

            // The result of the command is then checked on the service itself through a separate
            // client that logs in on its own.
            Assert.True(host.System.CommandManager.ExecuteCommand(FrontDoor, Unlock).Executed);
            using (var ccure = host.CCure.CreateClient())
            {
                await ccure.LoginAsync();
                Assert.Equal(CCureMonitorStateDoor.Closed, (await ccure.QueryObjectByID<CCureDoor>(20)).MonitorState);
            }

            // An unknown door number has to give Executed false.
            Assert.False(host.System.CommandManager.ExecuteCommand(UnitIdentifier.ToACMSId(CCureObjectTypes.Door, 99), Unlock).Executed);
            Assert.True(host.System.CommandManager.ExecutePersonalizedCommand(FrontDoor, Unlock, "operator", "operator-pass").Executed);
            // A personalized command logs in as that user, so a wrong password refuses it with the
            // login error text.
            var refused = host.System.CommandManager.ExecutePersonalizedCommand(FrontDoor, Unlock, "operator", "wrong");
            Assert.False(refused.Executed);
            Assert.StartsWith("Login Failed!", refused.ErrorMessage);
        }
    }
}
