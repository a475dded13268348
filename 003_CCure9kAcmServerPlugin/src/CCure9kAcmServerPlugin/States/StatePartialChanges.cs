using System;
using System.Collections.Generic;
using System.Linq;

namespace VideoOS.ACMServer.Plugin.States
{
    /// <summary>
    /// A change of some of a unit's states: the state ids to add and those to remove.
    /// </summary>
    public class StatePartialChanges
    {
        public string UnitId { get; set; }
        public string UnitTypeId { get; set; }
        public IEnumerable<string> StateTypeIdsToAdd { get; set; }
        public IEnumerable<string> StateTypeIdsToRemove { get; set; }

        public string ToPrint()
        {
            return $"StatePartialChanges Unit: {UnitId} ({UnitTypeId}){Environment.NewLine}"
                   + $"    Add   : {string.Join(", ", StateTypeIdsToAdd ?? Enumerable.Empty<string>())}{Environment.NewLine}"
                   + $"    Remove: {string.Join(", ", StateTypeIdsToRemove ?? Enumerable.Empty<string>())}";
        }
    }

    /// <summary>
    /// The icon of a unit that has all the given states.
    /// </summary>
    public class StateIconKeyMapping
    {
        public string[] StateIds { get; set; }
        public string IconKey { get; set; }
    }
}
