namespace VideoOS.CCure9k.Client.Model.Enums
{
    #region CCure Active Monitor States

    /// <summary>
    /// Defines the CCure Input States.
    /// </summary>
    public enum CCureActiveStatusInput
    {
        /// <summary>
        /// Members after Unknown take consecutive values, so inserting or reordering members
        /// changes which number a numeric JSON value maps to. A missing value becomes Unknown = 0.
        /// </summary>
        Unknown = 0,
        Active,
        Inactive,
        UpdateDisabled,
        MomentaryActive,
        NotDefined
    }

    /// <summary>
    /// Defines the CCure Output States.
    /// </summary>
    // ReSharper disable once IdentifierTypo
    public enum CCureActiveStatusOutput
    {
        Unknown = 0,
        Active,
        Inactive,
        Pulsed,
        Online,
        Offline,
        SlowFlash,
        MomentarySlowFlash,
        FastFlash,
        MomentaryFastFlash,
        CardAccessMomentaryActive,
        EventMomentaryActive,
        NotDefined,
        TimedMomentaryActive,
        User1MomentaryActive,
        User2MomentaryActive,
        User3MomentaryActive,
        User4MomentaryActive,
        UserInput1MomentaryActive
    }

    /// <summary>
    /// Defines the CCure Door States.
    /// </summary>
    public enum CCureMonitorStateDoor
    {
        /// <summary>
        /// Example: Locked = 4, NotDefined = 9, Held = 10.
        /// </summary>
        Unknown = 0,
        Forced,
        HeldOpen,
        Open,
        Locked,
        Unlocked,
        NoAccess,
        MomentaryUnlock,
        Closed,
        NotDefined,
        Held
    }

    /// <summary>
    /// Defines the CCure Reader States.
    /// </summary>
    public enum CCureMonitorStateReader
    {
        Unknown = 0,
        CommFail,
        Tampered,
        Normal,
        MotorStall,
        PIMTamper,
        LowBattery,
        ManualLockOverride,
        PushButton,
        KeyCylinderOverride,
        LockStateLocked,
        LockStateJammed,
        Online,
        Offline
    }

    /// <summary>
    /// Defines the CCure Controller Status
    /// </summary>
    public enum CCureOnlineStatusController
    {
        /// <summary>
        /// Unknown is -1 here, so a missing OnlineStatus (default 0) reads as Offline, not Unknown.
        /// </summary>
        Unknown = -1,
        Offline = 0,
        Online = 1
    }

    #endregion
}
