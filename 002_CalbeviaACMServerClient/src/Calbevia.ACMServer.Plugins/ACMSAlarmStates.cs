/*
 * Names four alarm states with fixed, non-consecutive numeric values.
 */
namespace Calbevia.ACMServer.Plugins
{
    public enum ACMSAlarmStates
    {
        New = 1,

        InProgress = 4,

        OnHold = 9,

        Closed = 11
    }
}
