namespace CCure9kAcmServerPlugin
{
    abstract class AssemblyInfo
    {
        internal const string PluginDefinitionId = "0582f224-f517-472c-86b3-934c99fb6efb";
        internal const string PluginDefinitionVersion = "1.0.0.0";
        internal const string PluginDefinitionName = "Tyco";
        internal const string PluginId = "b70a220a-b143-4363-9c79-5ef3ee900e9c";
        internal const string PluginVersion = "1.0.0.0";
        internal const string PluginName = "CCure9000";
        internal const string Configuration = "Release";
    } // abstract class AssemblyInfo
}
