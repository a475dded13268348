/*
 * Names the object properties that hold unlock and shunt durations.
 */
namespace VideoOS.CCure9k.Client
{
    public class CCureObjectPropertyTypes
    {
        public const string UnlockTime = "UnlockTime";
        public const string ShuntTime = "ShuntTime";
    }
}
