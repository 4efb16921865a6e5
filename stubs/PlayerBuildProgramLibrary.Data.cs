// Stand-in for the editor's generic player build data, read from the input JSON.
using System.Collections.Generic;

namespace PlayerBuildProgramLibrary.Data
{
    public class PlayerBuildConfig
    {
        public string PlayerPackage;
        public string ProductName;
        public string StagingArea;
        public string DestinationPath;
        public bool Development;
        public bool GenerateIdeProject;
        public bool InstallIntoBuildsFolder;
        public bool UseIl2Cpp;
        public Services Services;
        /// <summary>
        /// Package name to its folder, for paths of the form "Packages/&lt;name&gt;/…".
        /// </summary>
        public Dictionary<string, string> PackageFolders = new Dictionary<string, string>();
    }

    public class Services
    {
        public bool EnableAnalytics;
        public bool EnablePerformanceReporting;
        public bool EnableCrashReporting;
    }

    public class LinkerConfig
    {
        public bool PerformEngineStripping;
    }

    public class PluginsData
    {
        public Plugin[] Plugins = new Plugin[0];
    }

    public class Plugin
    {
        public string AssetPath;
        public string DestinationPath;
        public string Architecture;
    }

    public class EditorConfig
    {
        public string Il2CppDir;
    }
}
