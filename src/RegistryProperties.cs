/*
 * Holds registry locations as constants. The InetStp paths include the HKEY_LOCAL_MACHINE hive
 * name, which is the form Registry.GetValue takes. SQLServerLocalDBKey has no hive, so it must be
 * opened beneath a base key.
 */
namespace PelriVik {
	public  class RegistryProperties 
    {
        public const string IISVerRegKeyName = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\InetStp";
        public const string IISVerRegKeyValue = "MajorVersion";
        public const string ComponentsKeyName = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\InetStp\\Components";
        public const string StaticContentKeyValue = "StaticContent";
        public const string SQLServerLocalDBKey = @"SOFTWARE\Microsoft\Microsoft SQL Server Local DB\Installed Versions\11.0";
        public const string HTTPStaticCompressionKeyName = "HttpCompressionStatic";
        public const string HTTPDynamicCompressionKeyName = "HttpCompressionDynamic";  
        
        public const string StaticContent = "StaticContent";
    }
}
