namespace CCure9kAcmServerPlugin.Identifiers
{
    /// <summary>
    /// This holds only the CCure type name of personnel; nothing here builds or parses identifiers.
    /// </summary>
    public class PersonnelIdentifier
    {
        /// <summary>
        /// The CCure type of the personnel, who are the credential holders.
        /// </summary>
        public const string OBJECT_TYPE_NAME = "SoftwareHouse.NextGen.Common.SecurityObjects.Personnel";
    }
}
