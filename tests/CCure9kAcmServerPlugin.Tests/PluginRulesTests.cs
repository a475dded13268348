/*
 * Tests the plug-in's rules directly, without a host. They cover the identifier strings and their
 * parsing, the mapping from CCure state codes and object states to state type ids, and the choice
 * of icon from a set of states. They also cover the state cache kept in a file, and the property
 * definitions that SystemProperties exposes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Calbevia.ACMServer.Plugins;
using CCure9kAcmServerPlugin.Identifiers;
using CCure9kAcmServerPlugin.States;
using VideoOS.ACMServer.Plugin.States;
using VideoOS.CCure9k.Client;
using VideoOS.CCure9k.Client.Model;
using VideoOS.CCure9k.Client.Model.Enums;
using Xunit;

namespace CCure9kAcmServerPlugin.Tests
{
    public class PluginRulesTests
    {
        [Fact]
        public void IdentifiersRoundTripAndRefuseMalformedIds()
        {
            // ToACMSId and FromACMSId must be inverses: door 20 goes out as a string and comes
            // back as object id 20 of type Door.
            var unit = UnitIdentifier.FromACMSId(UnitIdentifier.ToACMSId(CCureObjectTypes.Door, 20));
            Assert.Equal((20, CCureObjectTypes.Door), (unit.CCureObjectID, unit.CCureObjectType));
            // Three inputs must parse to null rather than throw: an id with the right prefix but a
            // non-numeric object id, a string without the prefix, and null.
            Assert.Null(UnitIdentifier.FromACMSId("CCURE-V1-Object-" + CCureObjectTypes.Door + ":x"));
            Assert.Null(UnitIdentifier.FromACMSId("127.0.0.1"));
            Assert.Null(UnitIdentifier.FromACMSId(null));

            Assert.Equal(CCureObjectTypes.Reader, UnitTypeIdentifier.FromACMSId(UnitTypeIdentifier.ToACMSId(CCureObjectTypes.Reader)).CCureObjectType);
            // Bare names without the identifier prefix are refused, so "Reader" and the raw action
            // type string both give null.
            Assert.Null(UnitTypeIdentifier.FromACMSId("Reader"));
            Assert.Equal(CCureActionTypes.DoorLock, CommandIdentifier.FromACMSId(CommandIdentifier.ToACMSId(CCureActionTypes.DoorLock)).CCureActionType);
            Assert.Null(CommandIdentifier.FromACMSId(CCureActionTypes.DoorLock));

            // Event type ids come in two kinds. A journal type string round-trips with
            // IsJournalEvent true, while an integer, here 300, round-trips as an XF event object
            // id with IsJournalEvent false.
            var journal = EventTypeIdentifier.FromACMSId(EventTypeIdentifier.ToACMSId(CCureJournalTypes.CardAdmitted));
            Assert.True(journal.IsJournalEvent);
            Assert.Equal(CCureJournalTypes.CardAdmitted, journal.CCureJournalType);
            var xfEvent = EventTypeIdentifier.FromACMSId(EventTypeIdentifier.ToACMSId(300));
            Assert.False(xfEvent.IsJournalEvent);
            Assert.Equal(300, xfEvent.CCureXFEventObjectID);
            // A non-numeric XF event id parses to null.
            Assert.Null(EventTypeIdentifier.FromACMSId("CCURE-V1-EventType-XFEvent-x"));
        }

        [Fact]
        public void StateEventMappingMapsStateCodesAndObjectStates()
        {
            var mapping = new StateEventMapping();
            var door = new UnitIdentifier(20, CCureObjectTypes.Door);

            // DoorForced adds Forced and Open, in that order, and removes Closed, so the door is
            // never left both open and closed.
            var forced = mapping.GetStatePartialChanges(door, CCureObjectTypes.Door, CCureStateCodes.DoorForced);
            Assert.Equal(new[] { StateTypeIdentifier.StateTypeDoorForcedId, StateTypeIdentifier.StateTypeDoorOpenId }, forced.StateTypeIdsToAdd);
            Assert.Contains(StateTypeIdentifier.StateTypeDoorClosedId, forced.StateTypeIdsToRemove);
            Assert.Equal(door.ToACMSId(), forced.UnitId);
            Assert.Equal(UnitTypeIdentifier.ToACMSId(CCureObjectTypes.Door), forced.UnitTypeId);
            // A controller's CommunicationsFailure maps to ControllerOffline alone.
            Assert.Equal(new[] { StateTypeIdentifier.StateTypeControllerOfflineId },
                         mapping.GetStatePartialChanges(new UnitIdentifier(2, CCureObjectTypes.Controller), CCureObjectTypes.Controller, CCureStateCodes.CommunicationsFailure).StateTypeIdsToAdd);
            // A code with no mapping, such as Active on a door, or an object type with none, such
            // as Cluster, gives null rather than an empty change.
            Assert.Null(mapping.GetStatePartialChanges(door, CCureObjectTypes.Door, CCureStateCodes.Active));
            Assert.Null(mapping.GetStatePartialChanges(door, CCureObjectTypes.Cluster, CCureStateCodes.Online));

            // Whole-object states: a locked door yields Locked then Closed. An unlocked door, a
            // pulsed output and personnel each yield an empty list, not null.
            Assert.Equal(new[] { StateTypeIdentifier.StateTypeDoorLockedId, StateTypeIdentifier.StateTypeDoorClosedId },
                         mapping.GetStateIds(new CCureDoor { MonitorState = CCureMonitorStateDoor.Locked }));
            Assert.Empty(mapping.GetStateIds(new CCureDoor { MonitorState = CCureMonitorStateDoor.Unlocked }));
            Assert.Equal(new[] { StateTypeIdentifier.StateTypeReaderOfflineId }, mapping.GetStateIds(new CCureReader { MonitorState = CCureMonitorStateReader.Offline }));
            Assert.Empty(mapping.GetStateIds(new CCureOutput { ActiveStatus = CCureActiveStatusOutput.Pulsed }));
            Assert.Empty(mapping.GetStateIds(new CCurePersonnel()));
        }

        [Fact]
        public void IconKeysFollowTheFirstMappingWhoseStatesAreAllSet()
        {
            string door = UnitTypeIdentifier.ToACMSId(CCureObjectTypes.Door);
            // The icon comes from the first mapping whose states are all present: Open plus
            // Unlocked gives DoorOpenUnlocked, and Forced alone gives DoorOpenLocked.
            Assert.Equal(ACMSBuiltInIconKeys.DoorOpenUnlocked,
                         StateIconKeyProvider.GetIconKey(door, new[] { StateTypeIdentifier.StateTypeDoorOpenId, StateTypeIdentifier.StateTypeDoorUnlockedId }));
            Assert.Equal(ACMSBuiltInIconKeys.DoorOpenLocked, StateIconKeyProvider.GetIconKey(door, new[] { StateTypeIdentifier.StateTypeDoorForcedId }));
            // Empty and null state lists fall back to the unknown door icon. A unit type without
            // mappings, or a null type, gives no icon at all.
            Assert.Equal(ACMSBuiltInIconKeys.DoorUnknown, StateIconKeyProvider.GetIconKey(door, new string[0]));
            Assert.Equal(ACMSBuiltInIconKeys.DoorUnknown, StateIconKeyProvider.GetIconKey(door, null));
            Assert.Null(StateIconKeyProvider.GetIconKey(UnitTypeIdentifier.ToACMSId(CCureObjectTypes.Cluster), new string[0]));
            Assert.Null(StateIconKeyProvider.GetIconKey(null, new string[0]));
        }

        [Fact]
        public async Task TheStateCacheUpdatesPartsOfAUnitsStatesAndForgetsOldUnits()
        {
            // Each run uses a fresh file in a new random folder under the temp path, so separate
            // runs never share cache contents.
            var cache = new StateCache(null);
            await cache.InitializeAsync(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "StateCache.sqlite"));
            var now = DateTime.UtcNow;
            // An unknown unit gives null, which is distinct from a unit that has no states.
            Assert.Null(await cache.GetStateIdsAsync("door"));

            var states = new List<string>();
            // PartialUpdateStateIds fills the list with the resulting states and returns true only
            // when they changed. Adding Locked and Closed and removing the absent Open changes the
            // empty set.
            Assert.True(cache.PartialUpdateStateIds("door", new[] { "Locked", "Closed" }, new[] { "Open" }, now, states));
            Assert.Equal(new[] { "Locked", "Closed" }, states);
            // Adding Closed again and removing the absent Open leaves the set as it was, so the
            // result is false.
            Assert.False(cache.PartialUpdateStateIds("door", new[] { "Closed" }, new[] { "Open" }, now, states));
            // Trace: {Locked, Closed} minus Locked plus Unlocked gives {Closed, Unlocked}. The
            // read is sorted so the check does not depend on the stored order.
            Assert.True(cache.PartialUpdateStateIds("door", new[] { "Unlocked" }, new[] { "Locked" }, now, states));
            Assert.Equal(new[] { "Closed", "Unlocked" }, (await cache.GetStateIdsAsync("door")).OrderBy(s => s));

            // The reader's time is 11 days back, beyond the 10-day cutoff, so DeleteOldUnits
            // removes it; the door, updated now, stays.
            cache.SetStateIds("reader", new[] { "Online" }, now.AddDays(-11));
            await cache.DeleteOldUnits(now.AddDays(-10));
            Assert.Null(await cache.GetStateIdsAsync("reader"));
            Assert.NotNull(await cache.GetStateIdsAsync("door"));
        }

        [Fact]
        public void PropertyDefinitionsComeFromSystemPropertiesAttributes()
        {
            // Port's definition carries a display name, the default 443, the reconnect flag, the
            // Int32 value type, and the range 1 to 65535 as value type properties.
            var port = SystemProperties.PropertyDefinitions.Single(d => d.Key == "Port");
            Assert.Equal("Victor Web Service – Port", port.DisplayName);
            Assert.Equal("443", port.DefaultValue);
            Assert.True(port.RequireReconnect);
            Assert.Equal("Int32", port.ValueType);
            Assert.Equal(new[] { "Minimum=1", "Maximum=65535" }, port.ValueTypeProperties.Select(p => p.Key + "=" + p.Value));

            // StatePollingIntervalSeconds is not flagged for reconnect. Its 900 seconds is 15
            // minutes.
            var polling = SystemProperties.PropertyDefinitions.Single(d => d.Key == "StatePollingIntervalSeconds");
            Assert.Equal("900", polling.DefaultValue); // no [DefaultValue]: the current value
            Assert.False(polling.RequireReconnect);
            Assert.Equal("Interval for state polling (in seconds).", polling.ToolTip);
        }
    }
}
