// Working replacement for the root namespace of ZENRIRIXCore (the maker's core library), written from its callers
// in src/: one built file imports the namespace and uses nothing of it, so it holds only the library's identity.
namespace ZENRIRIXCore
{
    public static class CorePlugin
    {
        /// <summary>The GUID the plug-in's [BepInDependency] names.</summary>
        public const string Guid = "com.zenririx.core";
    }
}
