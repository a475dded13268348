/*
 * Keeps the full name of the active event state as a string.
 */
namespace VideoOS.CCure9k.Client
{
    public class CCureEventStates
    {
        public const string Active = "ACVS.Enterprise.Common.EventManagement.EventState_Active";
    }
}
