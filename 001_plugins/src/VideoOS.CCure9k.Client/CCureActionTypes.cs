/*
 * Holds the fully qualified action names for doors, elevators, inputs, outputs and events as
 * string constants. Nothing here calls into anything else; other code reads these names wherever
 * it needs to refer to an action. Because the members are const, their values are copied into any
 * assembly that uses them when that assembly is compiled. If a value changes, those assemblies
 * must be rebuilt to pick it up.
 */
namespace VideoOS.CCure9k.Client
{
    public class CCureActionTypes
    {
        /// <summary>
        /// Door actions. The momentary unlock is separate from unlock, and the object property
        /// named UnlockTime exists alongside it.
        /// </summary>
        public const string DoorLock = "SoftwareHouse.NextGen.Common.Actions.LockDoor";
        public const string DoorUnlock = "SoftwareHouse.NextGen.Common.Actions.UnLockDoor";
        public const string DoorMomentaryUnlock = "SoftwareHouse.NextGen.Common.Actions.MomentaryUnLockDoor";

        /// <summary>
        /// Elevator actions come as a pair that switches access control on and off.
        /// </summary>
        public const string ElevatorControlAccess = "SoftwareHouse.NextGen.Common.Actions.ControlAccess";
        public const string ElevatorUncontrolAccess = "SoftwareHouse.NextGen.Common.Actions.UncontrolAccess";

        /// <summary>
        /// Input actions form two on/off pairs, arm/disarm and shunt/unshunt. The ShuntTime
        /// property constant sits alongside them.
        /// </summary>
        public const string InputArm = "SoftwareHouse.NextGen.Common.Actions.ArmInput";
        public const string InputDisarm = "SoftwareHouse.NextGen.Common.Actions.DisarmInput";
        public const string InputShunt = "SoftwareHouse.NextGen.Common.Actions.ShuntInput";
        public const string InputUnshunt = "SoftwareHouse.NextGen.Common.Actions.UnshuntInput";

        /// <summary>
        /// Output actions. The flash modes each have a momentary variant, and every value keeps its
        /// exact spelling.
        /// </summary>
        public const string OutputActivate = "SoftwareHouse.NextGen.Common.Actions.ActivateOutput";
        public const string OutputDeactivate = "SoftwareHouse.NextGen.Common.Actions.DeactivateOutput";
        public const string OutputPulse = "SoftwareHouse.NextGen.Common.Actions.PulseOutput";
        public const string OutputSlowFlash = "SoftwareHouse.NextGen.Common.Actions.SlowFlashOutput";
        public const string OutputMomentarySlowFlash = "SoftwareHouse.NextGen.Common.Actions.MomentarySlowFlashOutput";
        public const string OutputFastFlash = "SoftwareHouse.NextGen.Common.Actions.FastFlashOutput";
        public const string OutputMomentaryFastFlash = "SoftwareHouse.NextGen.Common.Actions.MomentaryFastFlash";

        /// <summary>
        /// Event actions use a different name prefix from the device actions above.
        /// </summary>
        public const string ActivateEvent = "SoftwareHouse.CrossFire.Common.Actions.ActivateEvent";
        public const string DeactivateEvent = "SoftwareHouse.CrossFire.Common.Actions.DeactivateEvent";
        public const string ArmEvent = "SoftwareHouse.CrossFire.Common.Actions.ArmEvent";
        public const string DisarmEvent = "SoftwareHouse.CrossFire.Common.Actions.DisarmEvent";
        public const string AckEvent = "SoftwareHouse.CrossFire.Common.Actions.AckEvent";
        public const string PulseEvent = "SoftwareHouse.CrossFire.Common.Actions.PulseEvent";
        /// <summary>
        /// This is an acknowledge name with its own prefix, kept separate from AckEvent.
        /// </summary>
        public const string EventAcknowledgeAction = "ACVS.Enterprise.Common.EventManagement.EventAcknowledgeAction";
    }
}
