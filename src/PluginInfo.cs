/*
 * Compile-time constant strings identifying the plugin: its unique identifier, display name,
 * version and author details.
 */
namespace RomesteadContentFramework
{
    public static class PluginInfo
    {
        /// <summary>
        /// As const fields, these values are baked into referencing assemblies at compile time, so
        /// dependents must be rebuilt after changes.
        /// </summary>
        public const string PLUGIN_GUID = "IxtaVex.Romestead.RomesteadContentFramework";
        public const string PLUGIN_NAME = "Romestead Content Framework";
        public const string PLUGIN_VERSION = "1.0.0";
        public const string PLUGIN_AUTHOR = "IxtaVex";
        public const string PLUGIN_AUTHOR_URL = "https://community.example/id/author/";
    }
}
