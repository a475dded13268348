/*
 * Keeps a snapshot of one configuration: its units and unit types indexed by id, and each unit's
 * children indexed by parent id. SetConfiguration builds a whole new snapshot and swaps it in with
 * one volatile write, so each look-up sees either the old configuration or the new one, never a
 * mix. Until SetConfiguration is called, look-ups return null or an empty sequence. GetAllChildren
 * walks the children index breadth-first over a single snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calbevia.ACMServer.Plugins;

namespace VideoOS.ACMServer.Plugin.Configuration
{
    /// <summary>
    /// Look-ups into the current configuration: units and unit types by id, and the children of each unit.
    /// </summary>
    public class ConfigurationFastAccess
    {
        private class Snapshot
        {
            public Dictionary<string, ACMSUnit> Units = new Dictionary<string, ACMSUnit>();
            public Dictionary<string, ACMSUnitType> UnitTypes = new Dictionary<string, ACMSUnitType>();
            /// <summary>
            /// Starts as an empty lookup so that GetChildren and GetAllChildren work before any
            /// configuration is set; indexing an ILookup with an unknown key gives an empty
            /// sequence, not an exception.
            /// </summary>
            public ILookup<string, string> ChildrenByParent = Enumerable.Empty<ACMSUnit>().ToLookup(u => u.ParentUnitId, u => u.Id);
        }

        private volatile Snapshot _snapshot = new Snapshot();

        public void SetConfiguration(ACMSConfiguration configuration)
        {
            // Units without an id are dropped, and a null configuration gives an empty snapshot;
            // when several units share an id, GroupBy keeps source order, so the first one is the
            // one kept.
            var units = configuration?.Units?.Where(u => u?.Id != null).ToList() ?? new List<ACMSUnit>();
            _snapshot = new Snapshot
            {
                Units = units.GroupBy(u => u.Id).ToDictionary(g => g.Key, g => g.First()),
                UnitTypes = (configuration?.UnitTypes ?? Enumerable.Empty<ACMSUnitType>()).Where(t => t?.Id != null)
                                                                                             .GroupBy(t => t.Id)
                                                                                             .ToDictionary(g => g.Key, g => g.First()),
                ChildrenByParent = units.Where(u => u.ParentUnitId != null).ToLookup(u => u.ParentUnitId, u => u.Id)
            };
        }

        public ACMSUnit GetUnit(string unitId)
        {
            return unitId != null && _snapshot.Units.TryGetValue(unitId, out var unit) ? unit : null;
        }

        public ACMSUnitType GetUnitType(string unitTypeId)
        {
            return unitTypeId != null && _snapshot.UnitTypes.TryGetValue(unitTypeId, out var unitType) ? unitType : null;
        }

        /// <summary>
        /// The ids of the units whose parent is the given unit.
        /// </summary>
        public IEnumerable<string> GetChildren(string unitId)
        {
            return unitId == null ? Enumerable.Empty<string>() : _snapshot.ChildrenByParent[unitId];
        }

        /// <summary>
        /// The ids of all the units under the given unit, at any depth.
        /// </summary>
        public IEnumerable<string> GetAllChildren(string unitId)
        {
            // Reads the field once, so the whole walk uses one snapshot even if SetConfiguration
            // swaps it in the meantime.
            var snapshot = _snapshot;
            var found = new List<string>();
            // Seeding the start id into seen and skipping ids already seen stops a cycle of parent
            // links from looping forever and lists each unit once. For example, with A→B→A, the
            // walk from A returns just B.
            var seen = new HashSet<string> { unitId };
            var pending = new Queue<string>(unitId == null ? Enumerable.Empty<string>() : snapshot.ChildrenByParent[unitId]);
            while (pending.Count > 0)
            {
                var childId = pending.Dequeue();
                if (seen.Add(childId))
                {
                    found.Add(childId);
                    foreach (var grandChildId in snapshot.ChildrenByParent[childId])
                    {
                        pending.Enqueue(grandChildId);
                    }
                }
            }

            return found;
        }
    }
}
