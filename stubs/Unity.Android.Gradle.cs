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
        public static IEnumerable<string> AndroidConfigChanges => throw new NotImplementedException();

        public static AndroidManifestFile Parse(string xml) => throw new NotImplementedException();

        public static string GetXmlString(AndroidManifestFile file) => throw new NotImplementedException();

        public static bool AddLeanbackLauncherActivity(Manifest manifest) => throw new NotImplementedException();

        public static void SetChromeOSInitialLaunchSize(Manifest manifest, AndroidFullScreenMode mode, string orientation) => throw new NotImplementedException();

        public static void SetFixedWindowSize(Activity activity, int defaultWidth, int defaultHeight, int minWidth, int minHeight) => throw new NotImplementedException();

        public static void AddGLESVersion(Manifest manifest, string version) => throw new NotImplementedException();

        public static void AddSupportsGLTexture(Manifest manifest, string format) => throw new NotImplementedException();

        public static void EnableNotchSupport(Manifest manifest) => throw new NotImplementedException();
    }
}
