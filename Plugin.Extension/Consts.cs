/*
 * Compile-time constants for the plugin: a license module id, a user PIN, remote endpoint
 * settings, and release, project and naming identifiers.
 */
namespace Plugin.Extension
{
    public static class Consts
    {
        /// <summary>
        /// Being const, each value is copied into calling assemblies at compile time, so changing
        /// one needs those callers rebuilt.
        /// </summary>
        public const int PluginLicenseModuleId = 0;
        public const string IikoUserPin = "<iiko-user-pin>";
        public const string SentryDsn = "https://<sentry-key>@sentry.vendor.example/33";
        public const string ElkUrl = "https://crm4rest.elk.vendor.example";
        public const string ReleaseVersion = "3.3.0.3";
        public const string ReleaseType = "official";
        public const string ProjectName = "iiko-bit";
        public const string SourceName = "plugin";
        public const string PluginName = "Plugin.BeInTouch";
    }
}
