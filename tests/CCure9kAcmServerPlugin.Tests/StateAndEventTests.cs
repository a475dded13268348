/*
 * Runs the plug-in end to end through PluginHost. Each test starts a fresh host and fetches and
 * applies the configuration. It then drives the system through commands, journal messages handed
 * to the service host, alarm changes or a polling cycle, and waits with Next for the states,
 * events or alarms reported. FrontDoor and Unlock come from ConfigurationAndCommandTests through
 * the static using. All tests share the "Plugin" collection, so xUnit runs them one at a time,
 * which matters because PluginHost subscribes to static events.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Calbevia.ACMServer.Plugins;
using CCure9kAcmServerPlugin.Identifiers;
using Newtonsoft.Json.Linq;
using VideoOS.CCure9k.Client;
using VideoOS.CCure9k.Client.Tests;
using Xunit;
using static CCure9kAcmServerPlugin.Tests.ConfigurationAndCommandTests;

namespace CCure9kAcmServerPlugin.Tests
{
    [Collection("Plugin")]
    public class StateAndEventTests
    {
        /// <summary>
        /// Reader 10, which the tests expect to take the states passed on from controller 2.
        /// </summary>
        private static readonly string FrontDoorInReader = UnitIdentifier.ToACMSId(CCureObjectTypes.Reader, 10);

        /// <summary>
        /// Builds the JSON notification by interpolation, with doubled braces for literal ones. The
        /// XML goes in unescaped, so it must hold no double quotes or backslashes. Type Door with
        /// id 20, for example, gives MessageObjects [{"ClassType":"…Door","ObjectID":20}].
        /// </summary>
        private static Task HandJournalAsync(PluginHost host, string messageType, string xml, string classType, int objectId)
        {
            return host.CCure.HandJournalAsync(
                $"{{\"MessageType\":\"{messageType}\",\"XmlMessage\":\"{xml}\",\"MessageObjects\":[{{\"ClassType\":\"{classType}\",\"ObjectID\":{objectId}}}]}}");
        }

        private static async Task<ACMSState> StateAsync(PluginHost host, string unitId)
        {
            // Assert.Single fails unless the state manager returns exactly one state for the one
            // id asked for.
            return Assert.Single(await host.System.StateManager.GetStatesAsync(new[] { unitId }));
        }

        [Fact]
        public async Task ACommandsStateChangeSetsTheDoorsStatesAndIcon()
        {
            await using var host = await PluginHost.StartAsync();
            await host.ConfigureAndConnectAsync();

            // The command's effect is observed through the first state report for the door, not
            // through the call itself.
            host.System.CommandManager.ExecuteCommand(FrontDoor, Unlock);
            await host.Next<ACMSState>(s => s.OperationableInstanceId == FrontDoor);

            // Reads the state back from the state manager, so the stored states and icon are
            // checked as well as the report.
            var state = await StateAsync(host, FrontDoor);
            Assert.Contains(StateTypeIdentifier.StateTypeDoorUnlockedId, state.StateTypeIds);
            Assert.Equal(ACMSBuiltInIconKeys.DoorClosedUnlocked, state.IconKey);
        }

        [Fact]
        public async Task AnAccessGrantedOpensTheDoorAndClosesItAfterItsShuntTime()
        {
            await using var host = await PluginHost.StartAsync();
            await host.ConfigureAndConnectAsync();

            // A card admitted on door 20 should mark the front door open, then closed again once
            // its shunt time runs out, with no command sent.
            await HandJournalAsync(host, "CardAdmitted", "<LogMessage><Card>123456</Card><AdmitCode>Admitted</AdmitCode></LogMessage>", CCureObjectTypes.Door, 20);
            var opened = await host.Next<ACMSState>(s => s.OperationableInstanceId == FrontDoor && s.StateTypeIds.Contains(StateTypeIdentifier.StateTypeDoorOpenId));
            Assert.Equal(ACMSBuiltInIconKeys.DoorOpenUnlocked, opened.IconKey);

            // The closing report must also bring the DoorClosedLocked icon, so the door returns to
            // locked as well as closed.
            var closed = await host.Next<ACMSState>(s => s.OperationableInstanceId == FrontDoor && s.StateTypeIds.Contains(StateTypeIdentifier.StateTypeDoorClosedId));
            Assert.Equal(ACMSBuiltInIconKeys.DoorClosedLocked, closed.IconKey);
        }

        [Fact]
        public async Task AChildTakesTheStateItsParentPassesOn()
        {
            await using var host = await PluginHost.StartAsync();
            await host.ConfigureAndConnectAsync();

            // The offline state code is sent for controller 2 only; the reader and the door must
            // still receive ControllerOffline.
            await HandJournalAsync(host, CCureJournalTypes.ObjectChangedState, "<LogMessage><StateCode>Offline</StateCode></LogMessage>", CCureObjectTypes.Controller, 2);

            var reader = await host.Next<ACMSState>(s => s.OperationableInstanceId == FrontDoorInReader);
            Assert.Contains(StateTypeIdentifier.StateTypeControllerOfflineId, reader.StateTypeIds);
            Assert.Contains(StateTypeIdentifier.StateTypeControllerOfflineId, (await StateAsync(host, FrontDoor)).StateTypeIds);
        }

        [Fact]
        public async Task ThePollingTaskReadsTheStatesFromCCure()
        {
            // Controller 1 is offline in CCure: the poll passes that on to its doors and their readers.
            var data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "victorWebService.json")));
            // Sets object 2 offline in a copy of the shipped data, so the service host starts with
            // that object offline.
            data["Objects"].First(o => (int) o["ObjectID"] == 2)["OnlineStatus"] = "Offline";
            // Writing to a temporary file leaves the shipped data file unchanged for other tests.
            string dataFile = Path.GetTempFileName();
            File.WriteAllText(dataFile, data.ToString());
            await using var host = await PluginHost.StartAsync(dataFile: dataFile);
            // A 10-second polling interval, set before the fetch, puts a poll well inside the
            // 90-second wait below.
            host.System.SetProperties(new[] { new ACMSProperty("StatePollingIntervalSeconds", "10") });
            await host.ConfigureAndConnectAsync();
            // The door is unlocked first so the test can check that the poll keeps the unlocked
            // state.
            host.System.CommandManager.ExecuteCommand(FrontDoor, Unlock);
            await host.Next<ACMSState>(s => s.OperationableInstanceId == FrontDoor);

            // Waits up to 90 seconds, far beyond the default 15, for a reader report that includes
            // ReaderOnline.
            var reader = await host.Next<ACMSState>(s => s.OperationableInstanceId == FrontDoorInReader && s.StateTypeIds.Contains(StateTypeIdentifier.StateTypeReaderOnlineId), 90);
            // Exactly one of the reader's states is ControllerOffline, and the icon follows the
            // reader being online.
            Assert.Single(reader.StateTypeIds, StateTypeIdentifier.StateTypeControllerOfflineId);
            Assert.Equal("Reader_Online.png", reader.IconKey);
            var door = await StateAsync(host, FrontDoor); // unlocked before the poll, and still after it
            Assert.Contains(StateTypeIdentifier.StateTypeControllerOfflineId, door.StateTypeIds);
            Assert.Equal(ACMSBuiltInIconKeys.DoorClosedUnlocked, door.IconKey);
        }

        [Fact]
        public async Task JournalNotificationsBecomeEventsOfTheConfiguredTypes()
        {
            await using var host = await PluginHost.StartAsync();
            await host.ConfigureAndConnectAsync();

            // A card admitted with a direction becomes an event whose properties carry the card
            // number and the direction from the XML.
            await HandJournalAsync(host, "CardAdmitted", "<LogMessage><Card>123456</Card><Direction>In</Direction><AdmitCode>Admitted</AdmitCode></LogMessage>", CCureObjectTypes.Door, 20);
            var admitted = await host.Next<ACMSEvent>(e => e.EventTypeId == EventTypeIdentifier.ToACMSId(CCureJournalTypes.CardAdmitted));
            Assert.Equal(FrontDoor, admitted.SourceOperationableInstanceId);
            Assert.Contains(admitted.Properties, p => p.Key == "CardNumbers" && p.Value == "123456");
            Assert.Contains(admitted.Properties, p => p.Key == "Direction" && p.Value == "In");
            Assert.DoesNotContain(admitted.Properties, p => p.Key == "PluginCaptureTime"); // performance metrics are off

            // State changes on door 21 must become events of the configured type ids, which are
            // not built from journal types.
            await HandJournalAsync(host, CCureJournalTypes.ObjectChangedState, "<LogMessage><StateCode>DoorForced</StateCode></LogMessage>", CCureObjectTypes.Door, 21);
            await host.Next<ACMSEvent>(e => e.EventTypeId == "EventCCureDoorForced");
            await HandJournalAsync(host, CCureJournalTypes.ObjectChangedState, "<LogMessage><StateCode>DoorHeld</StateCode></LogMessage>", CCureObjectTypes.Door, 21);
            await host.Next<ACMSEvent>(e => e.EventTypeId == "EventCCureDoorHeld");

            // Activating XF event 301 must come back as an event of that XF event's type, with a
            // message naming the event.
            host.System.CommandManager.ExecuteCommand(UnitIdentifier.ToACMSId(CCureObjectTypes.XFEvent, 301), CommandIdentifier.ToACMSId(CCureActionTypes.ActivateEvent));
            var activated = await host.Next<ACMSEvent>(e => e.EventTypeId == EventTypeIdentifier.ToACMSId(301));
            Assert.Equal("CCure Event \"Intrusion Alarm\" was activated", activated.Message);

            // Clearing first means the empty check sees only what follows. DoubleSwipe must
            // produce no event, and the one-second delay gives one time to appear if it wrongly
            // does.
            host.Clear();
            await HandJournalAsync(host, "DoubleSwipe", "<LogMessage><Card>123456</Card></LogMessage>", CCureObjectTypes.Door, 20);
            await Task.Delay(1000);
            Assert.Empty(host.Reports<ACMSEvent>());
        }

        [Fact]
        public async Task PerformanceMetricsAddTheirProperties()
        {
            await using var host = await PluginHost.StartAsync();
            // Enabling metrics before the fetch adds capture and processed times to each event.
            host.System.SetProperties(new[] { new ACMSProperty("DiagnosticsPerformanceMetricsEnabled", "true") });
            await host.ConfigureAndConnectAsync();

            await HandJournalAsync(host, "CardRejected", "<LogMessage><Card>999</Card></LogMessage>", CCureObjectTypes.Door, 20);
            var rejected = await host.Next<ACMSEvent>(e => e.EventTypeId == EventTypeIdentifier.ToACMSId(CCureJournalTypes.CardRejected));
            // Both values are read as Windows file times, counted in 100 ns ticks from 1601 UTC.
            // Capture must fall within the last minute and no later than processing.
            long captured = long.Parse(rejected.Properties.Single(p => p.Key == "PluginCaptureTime").Value);
            long processed = long.Parse(rejected.Properties.Single(p => p.Key == "PluginProcessedTime").Value);
            Assert.InRange(DateTime.FromFileTimeUtc(captured), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            Assert.True(processed >= captured);
        }

        [Fact]
        public async Task AnAlarmInProgressAcknowledgesTheCCureEventAndCCuresAcknowledgementComesBack()
        {
            await using var host = await PluginHost.StartAsync();
            await host.ConfigureAndConnectAsync();

            string fireAlarm = EventTypeIdentifier.ToACMSId(300);
            // Raises an InProgress alarm for XF event 300 on the system. The alarm must be
            // reported back with the Acknowledged state.
            host.System.AlarmChanged(new ACMSAlarmChangedEventArgs(new ACMSAlarm { ExternalEventTypeId = fireAlarm, StateId = (int) ACMSAlarmStates.InProgress }));

            var acknowledged = await host.Next<ACMSAlarm>(a => a.ExternalEventTypeId == fireAlarm);
            Assert.Equal(ACMSAlarmState.Acknowledged, acknowledged.StateId);
        }
    }
}
