/*
 * Names the two event-cause change kinds as plain string constants.
 */
namespace VideoOS.CCure9k.Client
{
    public class CCureCauseTypes
    {
        public const string EventCauseChanged = "EventCauseChanged";
        public const string EventCauseDeleted = "EventCauseDeleted";
    }
}
