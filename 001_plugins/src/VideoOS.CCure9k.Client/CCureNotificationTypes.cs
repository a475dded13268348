/*
 * Gives the object notification kinds: created, changed and deleted.
 */
namespace VideoOS.CCure9k.Client
{
    public class CCureNotificationTypes
    {
        public const string ObjectCreated = "ObjectCreated";
        public const string ObjectChanged = "ObjectChanged";
        public const string ObjectDeleted = "ObjectDeleted";
    }
}
