/*
 * Tracks doors that report open and unlocked but neither held nor forced, then reports them closed
 * and locked once the door's shunt time has passed. HandleAnimation is the entry point. It calls
 * Add or Remove on a dictionary keyed by ACMS unit id, and that dictionary is shared, under a lock
 * on itself, with one background task per tracked door. A repeat open while the task is waiting
 * only moves the entry's start time forward, so the same task keeps waiting. If the entry is
 * removed or replaced, the task exits without reporting anything.
 */
using CCure9kAcmServerPlugin.Identifiers;
using CCure9kAcmServerPlugin.Managers;
using Calbevia.ACMServer.Plugins;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VideoOS.ACMServer.Plugin.States;

namespace CCure9kAcmServerPlugin.States
{
    /// <summary>
    /// Provides capability to simulate a open, strike, then close state for a Door.
    /// </summary>
    public class OpenCloseAnimationManager
    {
        /// <summary>
        /// Handles for a specific unitId, whenever a door is opened, and starts the delayed animation task.
        /// </summary>
        /// <param name="unitId"></param>
        /// <param name="stateIds"></param>
        public void HandleAnimation(string unitId, IEnumerable<string> stateIds)
        {
            var unit = UnitIdentifier.FromACMSId(unitId);

            if (unit == null || stateIds == null)
                return;

            // The parent type is used when known, otherwise the unit's own type. Any non-door unit
            // is left alone, with neither Add nor Remove called.
            if ((_system.GetParentType(unit) ?? unit.CCureObjectType) == "SoftwareHouse.NextGen.Common.SecurityObjects.Door")
            {
                // For example, {Open, Unlocked} starts or extends the wait. {Open, Unlocked, Held}
                // removes the entry, so a pending task sends nothing.
                if (stateIds.Contains(StateTypeIdentifier.StateTypeDoorOpenId) && stateIds.Contains(StateTypeIdentifier.StateTypeDoorUnlockedId) && !stateIds.Contains(StateTypeIdentifier.StateTypeDoorHeldId) && !stateIds.Contains(StateTypeIdentifier.StateTypeDoorForcedId))
                {
                    Add(unit);
                }
                else
                {
                    Remove(unit);
                }
            }
        }

        private class Animation
        {
            public UnitIdentifier Unit { get; set; }
            public DateTime StartTime { get; set; }
        }

        private AcSystem _system;
        /// <summary>
        /// An entry's presence means a task is waiting for that door. Every access locks this
        /// dictionary object.
        /// </summary>
        private Dictionary<string, Animation> _animationDict = new Dictionary<string, Animation>();

        public OpenCloseAnimationManager(AcSystem system)
        {
            _system = system;
        }

        private void Add(UnitIdentifier unit)
        {
            string unitId = unit.ToACMSId();

            lock (_animationDict)
            {
                // When an entry exists, only the start time is bumped. No second task is started,
                // so each door has at most one waiting task.
                if (_animationDict.ContainsKey(unitId))
                {
                    _animationDict[unitId].StartTime = DateTime.UtcNow;
                }
                else
                {
                    var anim = new Animation()
                    {
                        StartTime = DateTime.UtcNow,
                        Unit = unit
                    };

                    _animationDict.Add(unitId, anim);
                    // The task is started while the lock is held, so its first lookup only
                    // succeeds once Add has released the lock and the entry is in place.
                    StartAnimationTask(anim.Unit);
                }
            }
        }

        private void Remove(UnitIdentifier unit)
        {
            string unitId = unit.ToACMSId();
            lock (_animationDict)
            {
                _animationDict.Remove(unitId);
            }
        }

        /// <summary>
        /// Gets the door's shunt time (aka strike time), as a timespan.
        /// </summary>
        /// <param name="unit"></param>
        /// <returns></returns>
        private TimeSpan GetStrikeTime(UnitIdentifier unit)
        {
            //Default 1 second.
            TimeSpan timeSpan = TimeSpan.FromSeconds(1);

            var door = _system.ConfigurationFastAccess.GetUnit(unit.ToACMSId());
            // Uses the first property keyed "ShuntTime". A missing door, a missing property or a
            // non-integer value keeps the 1 second default, while a value of "5" gives 5 seconds.
            var attr = door?.Properties?.Where(p => string.Equals(p.Key, "ShuntTime")).FirstOrDefault()?.Value;

            if (int.TryParse(attr, out int time))
            {
                timeSpan = TimeSpan.FromSeconds(time);
            }

            return timeSpan;
        }

        private void StartAnimationTask(UnitIdentifier unit)
        {
            // The async lambda runs on the thread pool and releases its thread at each await.
            Task.Factory.StartNew(async () =>
            {
                var unitId = unit.ToACMSId();
                TimeSpan delta = TimeSpan.Zero;
                Animation anim = null;

                lock (_animationDict)
                {
                    if (_animationDict.ContainsKey(unitId))
                    {
                        anim = _animationDict[unitId];
                    }
                }

                // The entry was removed before the task ran, so there is nothing to close.
                if (anim == null)
                {
                    return;
                }
                else
                {
                    var strikeTime = GetStrikeTime(unit);

                    //Loop due to times where the door is open again immediately within the same shunt time.
                    do
                    {
                        // Example: start 10:00:00, strike 5 s, now 10:00:02 gives a 3 s wait. If
                        // Add bumps the start to 10:00:04 during that wait, the recomputed delta
                        // at 10:00:05 is 4 s and the loop repeats.
                        delta = (anim.StartTime.Add(strikeTime) - DateTime.UtcNow);

                        if (delta.TotalMilliseconds > 0)
                        {
                            await Task.Delay(delta);
                        }

                        //Reassign with the latest start time, because we may have been already delayed.
                        delta = (anim.StartTime.Add(strikeTime) - DateTime.UtcNow);
                    }
                    while (delta.TotalMilliseconds > 0);

                    //Time is up. Remove from the dictionary.
                    StatePartialChanges livePartialChanges = null;

                    lock (_animationDict)
                    {
                        // The reference comparison matters. After Remove and then Add, a new
                        // Animation with its own task replaces this one, and this task must step
                        // aside so that only the newest task reports.
                        if (_animationDict.TryGetValue(unitId, out var current) && current == anim)
                        {
                            unit = _animationDict[unitId].Unit;
                            _animationDict.Remove(unitId);
                        }
                        else
                        {
                            // Removed (held, forced) or started anew since: a newer state stands
                            return;
                        }
                    }

                    var unitType = _system.GetParentType(unit) ?? unit.CCureObjectType;

                    // Swaps Open and Unlocked for Closed and Locked. The change is sent only if
                    // StateManager is a StateManager instance, with simulateOpenClose false.
                    livePartialChanges = new StatePartialChanges
                    {
                        UnitId = unitId,
                        UnitTypeId = UnitTypeIdentifier.ToACMSId(unitType),
                        StateTypeIdsToAdd = new[]
                        {
                            StateTypeIdentifier.StateTypeDoorClosedId,
                            StateTypeIdentifier.StateTypeDoorLockedId
                        },
                        StateTypeIdsToRemove = new[]
                        {
                            StateTypeIdentifier.StateTypeDoorOpenId,
                            StateTypeIdentifier.StateTypeDoorUnlockedId
                        }
                    };

                    (_system.StateManager as StateManager)?.ProcessPartialStateChange(livePartialChanges, DateTime.UtcNow, simulateOpenClose: false);
                }
            });
        }
    }
}
