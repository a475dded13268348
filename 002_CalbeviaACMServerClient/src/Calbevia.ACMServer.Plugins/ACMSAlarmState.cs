namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// The alarm state ids (ACMSAlarm.StateId) that a plug-in reports.
    /// </summary>
    public static class ACMSAlarmState
    {
        /// <summary>
        /// An alarm that is being handled: the acknowledgement.
        /// </summary>
        public const int Acknowledged = (int) ACMSAlarmStates.InProgress;
    }
}
