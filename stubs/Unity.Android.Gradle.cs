// Stand-in for the engine's Android Gradle library: the Gradle project layout and its constants,
// the create info handed to the project generator, XML resources and the manifest helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Unity.Android.GradleProject.Manifest;
using Unity.Android.Types;

namespace Unity.Android.Gradle
{
    public static class AndroidProjectGradle
    {
        public const string LibraryName = "unityLibrary";
        public const string LibraryLibs = LibraryName + "/libs";
        public const string LibrarySrcMain = LibraryName + "/src/main";
        public const string LibrarySrcMainJava = LibrarySrcMain + "/java";
        public const string LibrarySrcMainJniLibs = LibrarySrcMain + "/jniLibs";
        public const string LibrarySrcMainJniStaticLibs = LibrarySrcMain + "/jniStaticLibs";
        public const string LibrarySrcMainAssets = LibrarySrcMain + "/assets";
        public const string LibrarySymbols = LibraryName + "/symbols";
        public const string LauncherName = "launcher";
        public const string LauncherSrcMain = LauncherName + "/src/main";
        public const string SourceBuildPlayerFilesAlias = "SourceBuildPlayerFiles";
        public const string StreamingAssets = "StreamingAssets";
        public const string Assets = "assets";
        public const string AssetsBinData = Assets + "/bin/Data";

        public static readonly string[] AssetPackValidGradleFiles = { "build.gradle" };

        /// <summary>
        /// Extensions, with their dot, of the files that are stored uncompressed.
        /// </summary>
        public static readonly string[] BuiltinNoCompress = { ".unity3d", ".ress", ".resource", ".obb", ".bundle" };

        private static readonly string[] s_FirstSceneResources = { "globalgamemanagers", "globalgamemanagers.assets", "level0", "unity default resources", "data.unity3d" };

        /// <summary>
        /// Whether the first scene needs the file from the APK itself: the player's startup data
        /// and the first scene, whole or as the pieces of a split file.
        /// </summary>
        public static bool IsFirstSceneResource(string dataRelativePath)
        {
            return s_FirstSceneResources.Contains(Regex.Replace(dataRelativePath.Replace('\\', '/'), @"\.split\d+$", ""));
        }
    }

    public static class AndroidProjectExtensions
    {
        public const string UnityExp = ".unityexp";
        public const string StaticLibrary = ".a";
    }

    public static class AndroidProjectConstants
    {
        public const string kUnityAssetPackCore = "UnityDataAssetPack";
        public const string kUnityAssetPackStreamingAssets = "UnityStreamingAssetsPack";
    }

    public static class OPENGL_ES_VERSION
    {
        public const string _2_0 = "0x00020000";
        public const string _3_0 = "0x00030000";
        public const string _3_1 = "0x00030001";
        public const string _3_2 = "0x00030002";
    }

    public static class AndroidUtils
    {
        public static string ForwardSlashes(string path) => path.Replace('\\', '/');

        public static string BackwardsSlashes(string path) => path.Replace('/', '\\');
    }

    /// <summary>
    /// An Android XML resource file.
    /// </summary>
    public class AndroidXmlDocument
    {
        private readonly XDocument m_Document;

        private AndroidXmlDocument(XDocument document)
        {
            m_Document = document;
        }

        public static AndroidXmlDocument Parse(string xml) => new AndroidXmlDocument(XDocument.Parse(xml));

        /// <summary>
        /// Sets the text of the element of that tag whose name attribute matches.
        /// </summary>
        public void PatchStringRes(string element, string name, string value)
        {
            foreach (var e in m_Document.Descendants(element).Where(e => (string)e.Attribute("name") == name))
                e.Value = value;
        }

        public string GetContents() => m_Document.Declaration + Environment.NewLine + m_Document.ToString();
    }

    public class GradleSourcePath
    {
        public string Path { get; set; }
    }

    public class NoCompressOptions
    {
        public string[] FileExtensions = new string[0];
        public string[] RelativeFilePaths = new string[0];
    }

    public class AndroidIL2CppConfigurationABI
    {
        public AndroidArchitecture Architecture;
        public string[] StaticLibraries;
    }

    public class AndroidIL2CppConfiguration
    {
        public string Name;
        public string IL2CppBinaryPathWithoutExtension;
        public string[] IL2CppCommandLineArguments;
        public AndroidIL2CppConfigurationABI[] ABI;
    }

    public class AndroidAssetPack
    {
        public string Name;
        public bool CreateGradleFile;
        public AndroidAssetPackDeliveryType DeliveryType;
    }

    /// <summary>
    /// What the editor tells the Gradle project generator.
    /// </summary>
    public class GradleProjectCreateInfo
    {
        public string AndroidSDKPath;
        public string AndroidNDKPath;
        public AndroidHostPlatform HostPlatform;
        public string PackageName;
        public int VersionCode;
        public string VersionName;
        public bool BuildApkPerCpuArchitecture;
        public NoCompressOptions NoCompressOptions = new NoCompressOptions();
        public GradleSourcePath[] JavaSourcePaths = new GradleSourcePath[0];
        public GradleSourcePath[] KotlinSourcePaths = new GradleSourcePath[0];
        public List<string> AndroidLibraries = new List<string>();
        public List<string> AARFiles = new List<string>();
        public string[] BuiltinJavaSourcePaths = new string[0];
        public string UnityLibraryTemplatePath;
        public string LauncherTemplatePath;
        public string BaseProjectTemplatePath;
        public string GradlePropertiesTemplatePath;
        public string GradleLibraryTemplatePath;
        public string SettingsTemplatePath;
        public string UnityProguardTemplatePath;
        public string ProguardUserPath;
        public AndroidAssetPack[] AssetPacks { get; set; }
        public AndroidIL2CppConfiguration IL2CppConfiguration { get; set; }
    }

    public static class AndroidManifestUtils
    {
        const string kLauncher = "android.intent.category.LAUNCHER";

        /// <summary>
        /// The configuration changes that the player activity handles itself.
        /// </summary>
        public static IEnumerable<string> AndroidConfigChanges => Enum.GetValues<ConfigChanges>().Where(c => c != ConfigChanges.Density).Select(c => Attribute<ConfigChanges>.ToXml(c));

        public static AndroidManifestFile Parse(string xml) => new AndroidManifestFile(XDocument.Parse(xml));

        public static string GetXmlString(AndroidManifestFile file) => file.Document.Declaration + Environment.NewLine + file.Document;

        /// <summary>
        /// Adds the LEANBACK_LAUNCHER category beside the first LAUNCHER one; false when there is none.
        /// </summary>
        public static bool AddLeanbackLauncherActivity(Manifest manifest)
        {
            var launcher = manifest.Application.ActivityList.SelectMany(a => a.IntentFilterList).SelectMany(i => i.CategoryList).FirstOrDefault(c => c.Attributes.Name.Equals(kLauncher));
            launcher?.Element.AddAfterSelf(new XElement("category", new XAttribute(ManifestElement.Android + "name", "android.intent.category.LEANBACK_LAUNCHER")));
            return launcher != null;
        }

        /// <summary>
        /// The meta-data that tell ChromeOS the initial window size and orientation.
        /// </summary>
        public static void SetChromeOSInitialLaunchSize(Manifest manifest, AndroidFullScreenMode mode, string orientation)
        {
            manifest.Application.AddMetaDataValue("WindowManagerPreference:FreeformWindowSize", mode == AndroidFullScreenMode.Windowed ? "tablet" : "maximize");
            manifest.Application.AddMetaDataValue("WindowManagerPreference:FreeformWindowOrientation", orientation);
        }

        public static void SetFixedWindowSize(Activity activity, int defaultWidth, int defaultHeight, int minWidth, int minHeight)
        {
            var layout = activity.Element.Element("layout");
            if (layout == null)
                activity.Element.Add(layout = new XElement("layout"));
            layout.SetAttributeValue(ManifestElement.Android + "defaultWidth", defaultWidth + "dp");
            layout.SetAttributeValue(ManifestElement.Android + "defaultHeight", defaultHeight + "dp");
            layout.SetAttributeValue(ManifestElement.Android + "minWidth", minWidth + "dp");
            layout.SetAttributeValue(ManifestElement.Android + "minHeight", minHeight + "dp");
        }

        public static void AddGLESVersion(Manifest manifest, string version)
        {
            var glEsVersion = ManifestElement.Android + "glEsVersion";
            var feature = manifest.Element.Elements("uses-feature").FirstOrDefault(e => e.Attribute(glEsVersion) != null);
            if (feature == null)
                manifest.Element.Element("application").AddBeforeSelf(feature = new XElement("uses-feature"));
            feature.SetAttributeValue(glEsVersion, version);
        }

        public static void AddSupportsGLTexture(Manifest manifest, string format) => manifest.Child("supports-gl-texture", format);

        /// <summary>
        /// The vendors' meta-data that let the app draw into the display cutout.
        /// </summary>
        public static void EnableNotchSupport(Manifest manifest)
        {
            manifest.Application.AddMetaDataValue("notch.config", "portrait|landscape");
            manifest.Application.AddMetaDataValue("android.notch_support", "true");
        }
    }
}
