/*
 * Declares the build graph for an Android player that is laid out as a Gradle project. On top of
 * the shared player build program, it copies engine native libraries, player data, resources,
 * icons and symbols into the project's library and launcher modules. It can also package an OBB,
 * asset packs, a relinked libunity or an IL2CPP project for export. SetupPlayerBuild runs the
 * stages in a fixed order, and several stages depend on that order. Data files passed to
 * SetupPlayerDataFile may be split, then are either queued for the OBB or asset packs or copied
 * directly; the queued lists, the shadow file list and the app GUID inputs are filled first and
 * consumed by later stages, two of which lock their lists once consumed. IL2CPP symbol paths
 * recorded during deployment are read again when symbols are collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AndroidPlayerBuildProgram.Actions;
using AndroidPlayerBuildProgram.Data;
using BeeBuildProgramCommon.Data;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Android;
using NiceIO;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using Bee.Tools;
using Unity.Android.Gradle;
using Unity.Android.Types;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.BuildLogic.Android;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data;
using Bee.BuildTools;
using Bee.Serialization;
using BeeBuildProgramCommon;
using Unity.Android.Gradle.AssetPacksDistribution;

namespace AndroidPlayerBuildProgram
{
    /// <summary>
    /// Each Setup method only declares backend actions and returns the files they will produce.
    /// Nothing is copied or built while these methods run. The exceptions are the few places that
    /// read a file at setup time: strings.xml, the API 28 styles.xml, the compile and link response
    /// files, and the asset pack info.
    /// </summary>
    public class AndroidPlayerBuildProgram : PlayerBuildProgramBase
    {
        /// <summary>
        /// Yields one native architecture per entry of DeviceTypes, in the same order. An
        /// AndroidArchitecture value without a case throws NotImplementedException carrying its
        /// name. ParseArchitecture applies the same mapping to a single name, and
        /// SetupIL2CPPForExportProject passes this array when it builds per-architecture IL2CPP
        /// command lines.
        /// </summary>
        protected override Architecture[] Architectures
        {
            get
            {
                // Map the AndroidArchitecture to native CPU architectures.
                var architectures = new List<Architecture>();
                foreach (var t in DeviceTypes)
                {
                    switch (t.TargetArchitecture)
                    {
                            case AndroidArchitecture.ARM64:
                                architectures.Add(Architecture.Arm64);
                                break;
                            case AndroidArchitecture.ARMv7:
                                architectures.Add(Architecture.Armv7);
                                break;
                            case AndroidArchitecture.x86:
                                architectures.Add(Architecture.x86);
                                break;
                            case AndroidArchitecture.x86_64:
                                architectures.Add(Architecture.x64);
                                break;
                            default:
                                throw new NotImplementedException(t.TargetArchitecture.ToString());
                    }
                }

                return architectures.ToArray();
            }
        }

        /// <summary>
        /// Mono runtime libraries are copied from the variation's MonoLibs folder beside the engine
        /// libraries in Mono2x builds. MonoLibName minus its .so suffix is also the base name
        /// CollectSymbols looks up among the built-in symbols for Mono.
        /// </summary>
        private const string MonoLibName = "libmonobdwgc-2.0.so";
        private const string MonoPosixHelperName = "libMonoPosixHelper.so";
        private const string MonoNativeName = "libmono-native.so";

        /// <summary>
        /// Outputs whose paths, relative to the Gradle project, are written to the
        /// pram-shadow-files list when PatchPackage is set. Engine library copies, IL2CPP game
        /// assembly copies, streaming asset copies and burst plugin copies are added here. Those
        /// stages must therefore be set up before SetupPramShadowFilesDeclarationFile is
        /// enumerated, which SetupPlayerBuild does near its end.
        /// </summary>
        private List<NPath> ShadowFiles { get; } = new List<NPath>();

        /// <summary>
        /// Burst-compiled libraries staged under Temp/StagingArea/libs are placed into the library
        /// module's jniLibs folder.
        /// </summary>
        protected override NPath BurstPluginSourcePath => "Temp/StagingArea/libs";
        protected override NPath BurstPluginDestinationPath => LibrarySrcMainJniLibs;

        #region App GUID

        /// <summary>
        /// Files whose contents the app GUID written by SetupAppGuid is derived from. Data files
        /// and IL2CPP data are appended while their copies are set up. Once m_AppGuidSetupComplete
        /// is true, AddAppGuidInputFile throws, so no input can be added after the GUID action has
        /// been declared with this list.
        /// </summary>
        private readonly List<NPath> m_AppGuidInputFiles = new List<NPath>();
        private bool m_AppGuidSetupComplete = false;

        #endregion

        /// <summary>
        /// Marks .png as scanned by content hash, so an icon rewritten with identical bytes does
        /// not count as changed. VariationDirectory picks the prebuilt player variant: for IL2CPP
        /// it is &lt;PlayerPackage&gt;/Variations/il2cpp/&lt;BuildType name&gt;, with the scripting
        /// backend lowercased and the build type kept as its enum name. DeviceTypes is derived from
        /// the configured architectures and drives the per-ABI loops below.
        /// </summary>
        public AndroidPlayerBuildProgram(string[] args) : base(args)
        {
            ((Backend) m_Context.Backend).AddExtensionToBeScannedByHashInsteadOfTimeStamp(".png");

            AndroidConfig = m_Context.InputData.Get<AndroidPlayerBuildConfiguration>();
            AndroidManifestConfig = m_Context.InputData.Get<AndroidManifestConfiguration>();
            DeviceTypes = AndroidTargetDeviceType.GetTargetDeviceTypes(AndroidConfig.Architectures);
            VariationDirectory = new NPath(PlayerBuildConfig.PlayerPackage).Combine("Variations", AndroidConfig.ScriptingImplementation.ToString().ToLowerInvariant(), AndroidConfig.BuildType.ToString());
        }

        private AndroidPlayerBuildConfiguration AndroidConfig { get; }
        private AndroidManifestConfiguration AndroidManifestConfig { get; }

        private NPath ProjectPath => DestinationPath;
        /// <summary>
        /// When the Visual Studio build system is selected, the Gradle project sits in a subfolder
        /// of the destination named by GradleProjectRelativePath; otherwise the destination itself
        /// is the Gradle project. The library, launcher, asset pack and symbols paths below are
        /// resolved against this value.
        /// </summary>
        private NPath GradleProjectPath
        {
            get
            {
                if(AndroidConfig.BuildSystem == AndroidBuildSystem.VisualStudio)
                    return ProjectPath.Combine(AndroidConfig.VisualStudioCreateInfo.GradleProjectRelativePath);

                return ProjectPath;
            }
        }

        /// <summary>
        /// Each path joins a project-relative constant from AndroidProjectGradle onto
        /// GradleProjectPath by string interpolation, so it is recomputed on every access and
        /// follows GradleProjectPath.
        /// </summary>
        private NPath Library => (NPath) $"{GradleProjectPath}/{AndroidProjectGradle.LibraryName}";
        private NPath LibraryLibs => (NPath) $"{GradleProjectPath}/{AndroidProjectGradle.LibraryLibs}";
        private NPath LibrarySrcMain => (NPath) $"{GradleProjectPath}/{AndroidProjectGradle.LibrarySrcMain}";
        private NPath LibrarySrcMainAssets => (NPath) $"{LibrarySrcMain}/assets";
        private NPath LibrarySrcMainJava => (NPath) $"{GradleProjectPath}/{AndroidProjectGradle.LibrarySrcMainJava}";
        private NPath LibrarySrcMainJniLibs => (NPath) $"{GradleProjectPath}/{AndroidProjectGradle.LibrarySrcMainJniLibs}";
        private NPath LibrarySrcMainJniStaticLibs => (NPath) $"{GradleProjectPath}/{AndroidProjectGradle.LibrarySrcMainJniStaticLibs}";
        private NPath Launcher => (NPath) $"{GradleProjectPath}/{AndroidProjectGradle.LauncherName}";
        private NPath LauncherSrcMain => (NPath) $"{GradleProjectPath}/{AndroidProjectGradle.LauncherSrcMain}";
        private NPath LibrarySymbols => (NPath) $"{GradleProjectPath}/{AndroidProjectGradle.LibrarySymbols}";
        private NPath PlayerStreamingAssetsDir => (NPath) $"{GradleProjectPath}/{AndroidProjectGradle.LibrarySrcMainAssets}";
        private List<AndroidTargetDeviceType> DeviceTypes { get; }

        private NPath VariationDirectory { get; }
        /// <summary>
        /// Prebuilt libraries come from the variation folder. VariationCommonStaticLibsDirectory
        /// steps out of the build type folder: with VariationDirectory at
        /// .../Variations/il2cpp/&lt;BuildType&gt;, it names
        /// .../Variations/il2cpp/Common/StaticLibs.
        /// </summary>
        private NPath VariationLibsDirectory => (NPath) $"{VariationDirectory}/Libs";
        private NPath VariationStaticLibsDirectory => (NPath) $"{VariationDirectory}/StaticLibs";
        private NPath VariationCommonStaticLibsDirectory => (NPath) $"{VariationDirectory}/../Common/StaticLibs";

        /// <summary>
        /// True only for IL2CPP builds whose linker config requests engine stripping. It switches
        /// libunity from the prebuilt copy to a relinked one. SetupCopyPlayerFiles skips
        /// libunity.so, SetupPlayerBuild adds SetupLibUnityLibrary, and CollectSymbols takes
        /// libunity symbols from the relink artifacts instead of the variation's symbols folder.
        /// </summary>
        private bool StripEngineCode =>
          (AndroidConfig.ScriptingImplementation == AndroidScriptingImplementation.IL2CPP &&
            m_Context.InputData.Get<LinkerConfig>().PerformEngineStripping);

        /// <summary>
        /// Also selects the ABI variant of prebuilt libraries through GetCorrectDeviceType and sets
        /// PAC/BTI in the IL2CPP compilation settings.
        /// </summary>
        private bool EnableArmv9SecurityFeatures =>
            AndroidConfig.EnableArmv9SecurityFeatures;

        protected override string ArtifactsSubFolderName => "Android";

        /// <summary>
        /// Player data lands in the library module's assets/bin/Data. SetupAppGuid writes
        /// unity_app_guid here, and IL2CPP data for exported projects goes to its Managed
        /// subfolder.
        /// </summary>
        protected override NPath PlayerDataDir => (NPath) $"{LibrarySrcMainAssets}/bin/Data";
        protected override NPath PlayerPluginsDir => GradleProjectPath;

        protected override FeatureChecks FeatureChecks => new AndroidFeatureChecks();

        /// <summary>
        /// Returns null for a null or empty name, so a plugin without an architecture is not linked
        /// by CanLinkPlugin. Matching is case-insensitive: "arm64" parses to ARM64 and returns
        /// Architecture.Arm64. A name that fails to parse throws NotImplementedException, as does a
        /// parsed value with no case below.
        /// </summary>
        protected override Architecture ParseArchitecture(string architectureName)
        {
            if (string.IsNullOrEmpty(architectureName))
                return null;

            if (!Enum.TryParse<AndroidArchitecture>(architectureName, true, out var androidArchitecture))
                throw new NotImplementedException($"Unsupported android architecture '{architectureName}'");

            switch (androidArchitecture)
            {
                case AndroidArchitecture.ARMv7:
                    return Architecture.Armv7;
                case AndroidArchitecture.ARM64:
                    return Architecture.Arm64;
                case AndroidArchitecture.x86:
                    return Architecture.x86;
                case AndroidArchitecture.x86_64:
                    return Architecture.x64;
                default:
                    throw new NotImplementedException($"Conversion to Bee architecture not implemented for AndroidArchitecture.'{androidArchitecture}");
            }
        }

        #region APK Resources

        /// <summary>
        /// Substring(1) drops the leading character of the extension constant, so it compares with
        /// NPath.Extension in the dotless form this class uses elsewhere, as in the "meta" and
        /// "xml" checks.
        /// </summary>
        private readonly string UnityExpExtension = AndroidProjectExtensions.UnityExp.Substring(1);
        private readonly string kSoExt = ".so";
        /// <summary>
        /// Symbol file suffixes. .sym.so and .dbg.so also end in .so, which is why
        /// StripSymbolFileExtension tests the longer ones first.
        /// </summary>
        private readonly string kSymSoExt = ".sym.so";
        private readonly string kDbgSoExt = ".dbg.so";

        /// <summary>
        /// Finds every file named resourceName anywhere under srcAPKResources and pairs it with the
        /// same relative path under dstAPKResources; endIndex + 1 also skips the separator after
        /// the root. Files in folders whose -vNN suffix exceeds the target SDK are dropped. Example
        /// with target SDK 29: res/values-v28/styles.xml maps to
        /// &lt;dst&gt;/res/values-v28/styles.xml, res/values-v30/styles.xml is skipped, and
        /// res/values/styles.xml has API 0 and is always kept.
        /// </summary>
        private IEnumerable<KeyValuePair<NPath, NPath>> EnumerateAPILevelResources(NPath srcAPKResources,
                                                                NPath dstAPKResources,
                                                                string resourceName)
        {
            int endIndex = srcAPKResources.ToString().Length;
            foreach (var file in srcAPKResources.Files(resourceName, true))
            {
                int targetAPI = GetPathTargetAPI(file);
                if (targetAPI > AndroidConfig.GradleResourcesInformation.TargetSDKVersion)
                {
                    continue;
                }

                string endPart = file.ToString().Substring(endIndex + 1);
                var target = dstAPKResources.Combine(endPart);
                yield return new KeyValuePair<NPath, NPath>(file, target);
            }
        }

        /// <summary>
        /// Reads the API level from the parent folder name: the text after the first "-v" (any
        /// case) must parse as a whole integer. "values-v28" gives 28, "mipmap-anydpi-v26" gives
        /// 26, and a folder without "-v" gives 0. Anything else after "-v", such as in
        /// "values-v28-night", throws.
        /// </summary>
        private int GetPathTargetAPI(NPath path)
        {
            string folder = path.Parent.FileName;
            int startIndex = folder.IndexOf("-v", StringComparison.OrdinalIgnoreCase);
            if (startIndex == -1)
            {
                return 0;
            }

            string substring = folder.Substring(startIndex + 2);
            if (int.TryParse(substring, out int result))
                return result;
            throw new Exception($"Failed to resolve target API for '{folder}'");
        }

        /// <summary>
        /// Copies every API-eligible ids.xml into the library module's src/main, keeping its res
        /// subfolder; the destinations array holds only LibrarySrcMain.
        /// </summary>
        private IEnumerable<NPath> CopyIdsXML(NPath srcAPKResources)
        {
            NPath[] destinations = { LibrarySrcMain };
            foreach (var dstAPKResources in destinations)
            {
                foreach (var f in EnumerateAPILevelResources(srcAPKResources, dstAPKResources, "ids.xml"))
                    yield return FilesHelper.SetupCopyFile(f.Value, f.Key);
            }
        }

        /// <summary>
        /// Copies styles.xml like CopyIdsXML, except for the API 28 variant when
        /// RenderOutsideSafeArea is off. That file is parsed at setup time, its
        /// android:windowLayoutInDisplayCutoutMode item is set to "default", and the result is
        /// written as a generated text file instead of a copy.
        /// </summary>
        private IEnumerable<NPath> CopyStylesXML(NPath srcAPKResources)
        {
            NPath[] destinations = { LibrarySrcMain };
            foreach (var dstAPKResources in destinations)
            {
                foreach (var f in EnumerateAPILevelResources(srcAPKResources, dstAPKResources, "styles.xml"))
                {
                    int targetApi = GetPathTargetAPI(f.Key);
                    if (targetApi == 28 && AndroidManifestConfig.RenderOutsideSafeArea == false)
                    {
                        var stylesXml = AndroidXmlDocument.Parse(f.Key.ReadAllText());
                        stylesXml.PatchStringRes("item", "android:windowLayoutInDisplayCutoutMode", "default");
                        yield return TextFile.Setup(f.Value, stylesXml.GetContents());
                    }
                    else
                    {
                        yield return FilesHelper.SetupCopyFile(f.Value, f.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Reads only the base res/values/strings.xml, at setup time, so it must exist then.
        /// app_name is replaced with the product name, and the result goes to the launcher module,
        /// not the library. Folders with API suffixes are not considered here.
        /// </summary>
        private IEnumerable<NPath> CopyStringsXML(NPath srcAPKResources)
        {
            var stringsXmlPath = srcAPKResources.Combine("res", "values", "strings.xml");
            var stringsXmlText = stringsXmlPath.ReadAllText();
            var xmlDocument = AndroidXmlDocument.Parse(stringsXmlText);
            xmlDocument.PatchStringRes("string", "app_name", PlayerBuildConfig.ProductName);

            var target = LauncherSrcMain.Combine("res", "values", "strings.xml");

            yield return TextFile.Setup(target, xmlDocument.GetContents());
        }

        /// <summary>
        /// ChromeOS freeform window sizing is added only when the target SDK is API 30 or higher;
        /// below that the iterator yields nothing.
        /// </summary>
        private IEnumerable<NPath> CopyFreeFormWindowForChromeOSInitialLaunchSize(NPath srcAPKResources)
        {
            if (AndroidConfig.GradleResourcesInformation.TargetSDKVersion < API.R__30)
            {
                yield break;
            }

            foreach (var f in EnumerateAPILevelResources(srcAPKResources, LibrarySrcMain, "freeformwindow.xml"))
                yield return FilesHelper.SetupCopyFile(f.Value, f.Key);
        }

        /// <summary>
        /// Starts the icon map from the stock launcher resources: the top-level files of
        /// mipmap-anydpi-v26 and mipmap-mdpi, plus drawable-xhdpi when both TV compatibility and
        /// the banner are enabled. Keys are launcher destinations, so CopyIcons can overwrite an
        /// entry by assigning the same destination.
        /// </summary>
        private Dictionary<NPath, IconInfo> CollectBaseResources(NPath apkResources)
        {
            var resources = new Dictionary<NPath, IconInfo>();
            var names = new List<string> { "mipmap-anydpi-v26", "mipmap-mdpi" };
            if (AndroidManifestConfig.TVCompatibility && AndroidManifestConfig.BannerEnabled)
                names.Add("drawable-xhdpi");

            foreach (var name in names)
            {
                var resDir = apkResources.Combine("res", name);
                foreach (var p in resDir.Files(false))
                {
                    var dst = LauncherSrcMain.Combine("res", name, p.FileName);
                    resources[dst] = new IconInfo {Path = p, IsBaseResource = true};
                }
            }

            return resources;
        }

        /// <summary>
        /// Works on file names only. A replacement is detected by a non-base source containing
        /// "app_icon", and adaptive icons count as present only through sources containing
        /// "adaptive_icon-", which are staging-area names. When removing, every entry whose source
        /// is .xml or contains "ic_launcher_" goes, base or not. ToList snapshots the matches so
        /// the dictionary is not changed while it is enumerated.
        /// </summary>
        private void RemoveDefaultAdaptiveIconsIfNeeded(ref Dictionary<NPath, IconInfo> resources)
        {
            bool isAppIconReplaced = resources.Values.Where(resource => !resource.IsBaseResource && resource.Path.FileName.Contains("app_icon")).Count() > 0;
            bool isAdaptiveIconPresent = resources.Values.Where(resource => resource.Path.FileName.Contains("adaptive_icon-")).Count() > 0;
            // In case app icon was replaced but adaptive icon wasn't we should remove background and foreground layers of adaptive icon
            if (isAppIconReplaced && !isAdaptiveIconPresent)
            {
                foreach (var resource in resources.Where(resource => resource.Value.Path.Extension.Equals("xml") || resource.Value.Path.FileName.Contains("ic_launcher_")).ToList())
                    resources.Remove(resource.Key);
            }
        }

        /// <summary>
        /// Builds the launcher icon set in three steps: stock resources, then the staging-area
        /// replacements that exist, then removal of the stock adaptive layers if only the plain
        /// icon was replaced. One copy action is declared per final destination.
        /// </summary>
        private IEnumerable<NPath> CopyIcons(NPath srcAPKResources)
        {
            AndroidGradleResourcesInformation info = AndroidConfig.GradleResourcesInformation;
            var configData = m_Context.InputData.Get<ConfigurationData>();

            // Flat list of pairs: an even index holds a file name in the staging area, and the
            // next index holds its destination relative to the launcher module's src/main.
            var replaceResource = new List<string>
            {
                "res.ldpi.app_icon.png",  "res/mipmap-ldpi/app_icon.png",
                "res.mdpi.app_icon.png",  "res/mipmap-mdpi/app_icon.png",
                "res.hdpi.app_icon.png",  "res/mipmap-hdpi/app_icon.png",
                "res.xhdpi.app_icon.png", "res/mipmap-xhdpi/app_icon.png",
                "res.xxhdpi.app_icon.png", "res/mipmap-xxhdpi/app_icon.png",
                "res.xxxhdpi.app_icon.png", "res/mipmap-xxxhdpi/app_icon.png",
                "res.drawable-xhdpi.app_banner.png", "res/drawable-xhdpi/app_banner.png",
                "app_splash.png", "res/drawable/unity_static_splash.png",
            };
            if (info.RoundIconsSupported)
            {
                replaceResource.AddRange(new [] {
                    "res.ldpi.app_icon_round.png",  "res/mipmap-ldpi/app_icon_round.png",
                    "res.mdpi.app_icon_round.png",  "res/mipmap-mdpi/app_icon_round.png",
                    "res.hdpi.app_icon_round.png",  "res/mipmap-hdpi/app_icon_round.png",
                    "res.xhdpi.app_icon_round.png", "res/mipmap-xhdpi/app_icon_round.png",
                    "res.xxhdpi.app_icon_round.png", "res/mipmap-xxhdpi/app_icon_round.png",
                    "res.xxxhdpi.app_icon_round.png", "res/mipmap-xxxhdpi/app_icon_round.png",
                });
            }
            if (info.AdaptiveIconsSupported)
            {
                replaceResource.AddRange(new [] {
                    "res.ldpi.adaptive_icon-0.png", "res/mipmap-ldpi/ic_launcher_background.png",
                    "res.mdpi.adaptive_icon-0.png", "res/mipmap-mdpi/ic_launcher_background.png",
                    "res.hdpi.adaptive_icon-0.png", "res/mipmap-hdpi/ic_launcher_background.png",
                    "res.xhdpi.adaptive_icon-0.png", "res/mipmap-xhdpi/ic_launcher_background.png",
                    "res.xxhdpi.adaptive_icon-0.png", "res/mipmap-xxhdpi/ic_launcher_background.png",
                    "res.xxxhdpi.adaptive_icon-0.png", "res/mipmap-xxxhdpi/ic_launcher_background.png",
                    "res.ldpi.adaptive_icon-1.png", "res/mipmap-ldpi/ic_launcher_foreground.png",
                    "res.mdpi.adaptive_icon-1.png", "res/mipmap-mdpi/ic_launcher_foreground.png",
                    "res.hdpi.adaptive_icon-1.png", "res/mipmap-hdpi/ic_launcher_foreground.png",
                    "res.xhdpi.adaptive_icon-1.png", "res/mipmap-xhdpi/ic_launcher_foreground.png",
                    "res.xxhdpi.adaptive_icon-1.png", "res/mipmap-xxhdpi/ic_launcher_foreground.png",
                    "res.xxxhdpi.adaptive_icon-1.png", "res/mipmap-xxxhdpi/ic_launcher_foreground.png",
                });
            }
            // These pairs already appear in the base table. Re-adding them changes nothing,
            // because each pair assigns the same destination key, so the later write stores the
            // same source.
            if (configData.AdvancedLicense)
            {
                replaceResource.AddRange(new [] {
                    "res.drawable-xhdpi.app_banner.png", "res/drawable-xhdpi/app_banner.png",
                    "app_splash.png", "res/drawable/unity_static_splash.png",
                });
            }

            var resources = CollectBaseResources(srcAPKResources);

            // Walks the pairs two at a time. For i = 0 it checks
            // <StagingArea>/res.ldpi.app_icon.png and, if that file is present, maps it to
            // LauncherSrcMain/res/mipmap-ldpi/app_icon.png, replacing any stock entry with that
            // destination and marking it non-base.
            for (var i = 0; i < replaceResource.Count; i += 2)
            {
                var src = new NPath(PlayerBuildConfig.StagingArea).Combine(replaceResource[i]);
                // NOTE: this check is necessary because GenerateResources action is conditional and not all files in replaceResource table are
                // always generated. Also we still need old icon resources to fill in the gaps that remained.
                if (src.Exists())
                {
                    var dst = LauncherSrcMain.Combine(replaceResource[i + 1]);
                    resources[dst] = new IconInfo {Path = src, IsBaseResource = false};
                }
            }

            // Must follow the replacement loop, because it relies on IsBaseResource to tell stock
            // files from replacements.
            RemoveDefaultAdaptiveIconsIfNeeded(ref resources);

            foreach (var resource in resources)
            {
                yield return FilesHelper.SetupCopyFile( resource.Key, resource.Value.Path);
            }
        }

        /// <summary>
        /// Declares copies of the MemoryAdvice folder from the package's Apk resources into the
        /// library module's assets folder, the same folder that holds bin/Data.
        /// </summary>
        private IEnumerable<NPath> CopyMemoryAdvice(NPath srcAPKResources)
        {
            // Copy memory advice files.
            var src = srcAPKResources.Combine("MemoryAdvice");
            return FilesHelper.SetupCopyOfExistingFilesInDirectory(LibrarySrcMainAssets, src);
        }

        #endregion

        /// <summary>
        /// ToArray forces the lazy iterator once, so the same copy nodes are both registered as
        /// shadow files and returned. Enumerating SetupCopyPlayerFiles again would run its copy
        /// setup a second time.
        /// </summary>
        public IEnumerable<NPath> SetupCopyEngineNativeLibraryFilesAndRegisterShadowFiles()
        {
            var copyFiles = SetupCopyPlayerFiles().ToArray();
            ShadowFiles.AddRange(copyFiles);
            return copyFiles;
        }

        /// <summary>
        /// For each device type, copies the variation's top-level .so files into
        /// jniLibs/&lt;ABI&gt;. The source ABI folder comes from GetCorrectDeviceType with the
        /// Armv9 flag, so a variant can be read from a different folder while the destination
        /// always uses the device type's own ABI name.
        /// </summary>
        private IEnumerable<NPath> SetupCopyPlayerFiles()
        {
            bool stripEngineCode = StripEngineCode;
            // Copy libs.
            foreach (var deviceType in DeviceTypes)
            {
                var abi = deviceType.ABI;
                var dst = LibrarySrcMain.Combine("jniLibs", abi);

                var srcAbi = AndroidTargetDeviceType.GetCorrectDeviceType(deviceType, EnableArmv9SecurityFeatures).ABI;
                NPath srcLibsDirectory = VariationLibsDirectory.Combine(srcAbi);
                foreach(var file in srcLibsDirectory.Files(new []{"so"}, false))
                {
                    // The scripting check repeats what StripEngineCode already implies. When
                    // stripping, SetupLibUnityLibrary produces libunity.so in the same jniLibs
                    // folder instead.
                    if ((
                        (AndroidConfig.ScriptingImplementation == AndroidScriptingImplementation.IL2CPP) &&
                        stripEngineCode) &&
                        file.FileName.Equals("libunity.so", StringComparison.OrdinalIgnoreCase))
                    {
                        continue; // Skip copy libunity.so if stripping IL2CPP Engine code since that version is not stripped.
                    }

                    var finalFile = FilesHelper.SetupCopyFile(dst.Combine(file.FileName), file);
                    // Each engine library is attached to the SourceBuildPlayerFilesAlias alias,
                    // like the relinked libunity and the returned symbol copies.
                    Backend.Current.AddAliasDependency(AndroidProjectGradle.SourceBuildPlayerFilesAlias, finalFile);
                    yield return finalFile;
                }

                // Copy additional libraries when using Mono.
                if (AndroidConfig.ScriptingImplementation == AndroidScriptingImplementation.Mono2x)
                {
                    // Mono libraries are read from MonoLibs/<ABI> using the device type's own ABI,
                    // not the corrected one used for the engine libraries above.
                    var src = VariationDirectory.Combine("MonoLibs", abi);

                    yield return FilesHelper.SetupCopyFile(dst.Combine(MonoLibName), src.Combine(MonoLibName));
                    yield return FilesHelper.SetupCopyFile(dst.Combine(MonoPosixHelperName), src.Combine(MonoPosixHelperName));
                    yield return FilesHelper.SetupCopyFile(dst.Combine(MonoNativeName), src.Combine(MonoNativeName));
                }
            }
        }

        /// <summary>
        /// Fails fast once SetupAppGuid has been enumerated, since the GUID action was already
        /// declared with the input list. SetupPlayerBuild therefore enumerates SetupAppGuid last.
        /// </summary>
        private void AddAppGuidInputFile(NPath file)
        {
            if (m_AppGuidSetupComplete)
                throw new Exception("App Guid setup was complete, cannot add additional input files");//not sure what API is better to express the fact that we want fail fast here.

            m_AppGuidInputFiles.Add(file);
        }

        private void AddAppGuidInputFiles(IEnumerable<NPath> files)
        {
            foreach (var file in files)
            {
                AddAppGuidInputFile(file);
            }
        }

        /// <summary>
        /// Because this is an iterator, neither the flag nor the generator setup happens until the
        /// result is enumerated. The unity_app_guid file in the player data folder is derived from
        /// m_AppGuidInputFiles.
        /// </summary>
        private IEnumerable<NPath> SetupAppGuid()
        {
            m_AppGuidSetupComplete = true;
            var name = "unity_app_guid";

            yield return GuidGenerator.Setup(dst: $"{PlayerDataDir}/{name}", inputFiles: m_AppGuidInputFiles);
        }

        #region Asset Pack distribution

        /// <summary>
        /// JSON written by the distribution action declared in SetupCopyAssetPackFiles. It is read
        /// back by AssetPackDistribution and is listed as an input of Gradle project generation.
        /// </summary>
        NPath AssetPackInformation
        {
            get => m_Artifacts.Combine("AssetPacks/assets_info.json");
        }

        AssetPacksOutputInformation m_AssetPackDistribution = null;

        /// <summary>
        /// Loads the distribution result from disk on demand. While the file is missing it returns
        /// null and checks again on the next access; once loaded, the object is cached for the
        /// lifetime of this program. It sees the file as it exists while the graph is being set up,
        /// and the distribution action writes that file only when the graph runs.
        /// </summary>
        AssetPacksOutputInformation AssetPackDistribution
        {
            get
            {
                if (m_AssetPackDistribution != null)
                    return m_AssetPackDistribution;

                if (!AssetPackInformation.Exists())
                    return null;

                var objectsFromDisk = new ObjectsFromDisk(AssetPackInformation.ToString());
                m_AssetPackDistribution = objectsFromDisk.Get<AssetPacksOutputInformation>();

                return m_AssetPackDistribution;
            }
        }

        /// <summary>
        /// Relative folders appended under each asset pack module: its asset folder, and the player
        /// data folder within assets.
        /// </summary>
        static NPath SrcMainAssets { get; } = (NPath)"src/main/assets";
        static NPath BinData { get; } = (NPath)"bin/Data";

        NPath CorePackSrcMainAssets
        {
            get => GradleProjectPath.Combine(AndroidProjectConstants.kUnityAssetPackCore, SrcMainAssets);
        }

        NPath StreamingPackSrcMainAssets
        {
            get => GradleProjectPath.Combine(AndroidProjectConstants.kUnityAssetPackStreamingAssets, SrcMainAssets);
        }

        /// <summary>
        /// Set by SetupCopyAssetPackFiles. Afterwards AddFileToCoreAssetPack throws, since the
        /// distribution action has already been declared with m_AssetPackAssets.
        /// </summary>
        bool m_FinishedSettingUpAssetPacks = false;
        List<ActionAssetPackDistribution.AssetInputInformation> m_AssetPackAssets = new List<ActionAssetPackDistribution.AssetInputInformation>();

        /// <summary>
        /// Records a data file for asset pack distribution instead of copying it. A path with the
        /// UnityExp extension loses it, and if the remainder is data.unity3d it is renamed
        /// datapack.unity3d in the same folder: "data.unity3d.&lt;ext&gt;" becomes
        /// "datapack.unity3d". Paths stay relative to the data folder until
        /// AdjustDestinationFilePath places them.
        /// </summary>
        void AddFileToCoreAssetPack(NPath dataRelativePath, NPath srcFile)
        {
            if (m_FinishedSettingUpAssetPacks)
                throw new Exception($"Cannot add new file ('{srcFile}') to core asset packs, since we already set them up");

            // handle uncompressed assets
            if (dataRelativePath.Extension == UnityExpExtension)
            {
                dataRelativePath = dataRelativePath.ChangeExtension("");
                if (dataRelativePath.FileName == "data.unity3d")
                {
                    dataRelativePath = dataRelativePath.Parent.Combine("datapack.unity3d");
                }
            }

            m_AssetPackAssets.Add(new ActionAssetPackDistribution.AssetInputInformation()
            {
                SourceFile = srcFile.ToString(),
                DestinationFile = dataRelativePath.ToString()
            });
        }

        /// <summary>
        /// Streaming assets lose their StreamingAssets prefix and sit at the assets root. All other
        /// data goes under bin/Data, so sharedassets0.assets becomes bin/Data/sharedassets0.assets.
        /// </summary>
        NPath AdjustDestinationFilePath(NPath path)
        {
            if (path.IsChildOf(AndroidProjectGradle.StreamingAssets))
                return (NPath)$"{path.RelativeTo(AndroidProjectGradle.StreamingAssets)}";
            else
                return BinData.Combine(path);
        }

        /// <summary>
        /// Locks the asset list, declares the distribution action with every recorded source as
        /// input, then places each asset by the type the distribution result assigns it. Sources
        /// missing from the result, or every source when no result file exists yet, default to Core
        /// and go to the library module's assets. CoreInstallTime and Streaming assets go to the
        /// core and streaming asset pack modules.
        /// </summary>
        IEnumerable<NPath> SetupCopyAssetPackFiles()
        {
            m_FinishedSettingUpAssetPacks = true;

            ActionAssetPackDistribution.Setup(AssetPackInformation,
                                              m_AssetPackAssets.Select(a=> a.SourceFile.ToNPath()).ToArray(),
                                              new ActionAssetPackDistribution.Arguments
                                              {
                                                  Assets = m_AssetPackAssets.ToArray()
                                              });

            // ToDictionary throws if the distribution result lists the same source file twice.
            var assetMap = AssetPackDistribution?.Assets.ToDictionary(a => a.SourceFile, a => a.AssetType);

            foreach (var asset in m_AssetPackAssets)
            {
                if (assetMap == null || !assetMap.TryGetValue(asset.SourceFile, out var assetType))
                {
                    assetType = AssetType.Core;
                }

                var destination = AdjustDestinationFilePath(asset.DestinationFile);

                switch (assetType)
                {
                    case AssetType.Core:
                        destination = LibrarySrcMainAssets.Combine(destination);
                        break;
                    case AssetType.CoreInstallTime:
                        destination = CorePackSrcMainAssets.Combine(destination);
                        break;
                    case AssetType.Streaming:
                        destination = StreamingPackSrcMainAssets.Combine(destination);
                        break;
                }

                FilesHelper.SetupCopyFile(destination, asset.SourceFile.ToNPath());
                // Each placed copy depends on the distribution info file, so it is ordered after
                // that file is written and is redone when the file changes.
                Backend.Current.AddDependency(destination, AssetPackInformation);

                yield return destination;
            }
        }

        /// <summary>
        /// Returns true for files to copy: anything except .meta, .gradle and .DS_Store.
        /// </summary>
        static bool SkipMetaAndGradleFiles(NPath path)
            => path.Extension != "meta" && path.Extension != "gradle" && path.FileName != ".DS_Store";

        /// <summary>
        /// Each custom pack becomes a Gradle module named after its final path component without
        /// extension. Its content is copied to src/main/assets of that module, filtered by
        /// SkipMetaAndGradleFiles. Gradle files named in AssetPackValidGradleFiles are copied to
        /// the module root when they exist, and SetupGradleProjectFiles decides whether a
        /// build.gradle must be generated. A null list yields nothing.
        /// </summary>
        IEnumerable<NPath> SetupCopyCustomAssetPacks()
        {
            // Custom Asset Packs
            // provided during export (managed plugins, create-asset-pack scripts, etc)
            if (AndroidConfig.CustomAssetPacks == null)
                yield break;

            // custom asset packs should be resolved and validated
            // before sending them.
            foreach (var pack in AndroidConfig.CustomAssetPacks)
            {
                var destination = GradleProjectPath.Combine(pack.ToNPath().FileNameWithoutExtension);
                var files = FilesHelper.SetupCopyOfExistingFilesInDirectory(destination.Combine(SrcMainAssets), Packages.Resolve(pack), SkipMetaAndGradleFiles).ToArray();
                foreach (var file in files)
                {
                    yield return file;
                }

                // handle gradle files (if any)
                foreach (var gradleFileName in AndroidProjectGradle.AssetPackValidGradleFiles)
                {
                    var gradleFilePath = pack.ToNPath().Combine(gradleFileName);
                    if (gradleFilePath.Exists())
                        yield return FilesHelper.SetupCopyFile(destination.Combine(gradleFileName), Packages.Resolve(gradleFilePath.ToString()));
                }
            }
        }

        #endregion

        #region IL2CPP

        /// <summary>
        /// The generated code library is libil2cpp.so, the file name deployed per ABI and copied
        /// into jniLibs/&lt;ABI&gt;.
        /// </summary>
        protected override NPath GeneratedCodeLibraryExtension => ".so";
        protected override string GameAssemblyName => $"libil2cpp{GeneratedCodeLibraryExtension}";

        /// <summary>
        /// Paths are built from LibrarySrcMainJniLibs plus the ABI instead, and any read of this
        /// property throws.
        /// </summary>
        protected override NPath PlayerLibDir => throw new NotImplementedException("PlayerLibDir shouldn't be used on Android, since it doesn't allow you to specify ABI");
        protected override NPath PlayerIl2CppDataDir => "Managed";

        protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data)
        {
            return new CustomAndroidBuildLogic(data, EnableArmv9SecurityFeatures);
        }

        #region Il2Cpp generate data, native program

        protected override string Il2CppPlatformName { get; } = "Android";

        /// <summary>
        /// Placed beside the destination as Il2CppBackup, outside the Gradle project, and reported
        /// as Il2CppBackupFolder in the output data.
        /// </summary>
        protected override NPath PlayerBackupDir
        {
            get => (NPath)$"{DestinationPath.Parent}/Il2CppBackup";
        }

        /// <summary>
        /// Engine stripping and static library plugins are offered only for IL2CPP, and IL2CPP
        /// static libraries are taken from the variation's StaticLibs folder.
        /// </summary>
        protected override bool SupportsEngineStripping => (AndroidConfig.ScriptingImplementation == AndroidScriptingImplementation.IL2CPP);
        protected override bool AddEngineStrippingSourcesToIl2CppOutput => false;
        protected override bool SupportsStaticLibraryPlugins => (AndroidConfig.ScriptingImplementation == AndroidScriptingImplementation.IL2CPP);
        protected override bool Il2CppLibrariesAllowed => true;

        protected override NPath BaseLibDir => VariationStaticLibsDirectory;

        /// <summary>
        /// Selects the NDK locator for the architecture's class and pins it to the NDK path from
        /// the Gradle project info; toolChainPath and sysrootPath are not used. An architecture
        /// outside the four Android ones throws.
        /// </summary>
        protected override ToolChain GetIl2CppToolChain(PlatformBuildLogic platform, Architecture architecture, NPath toolChainPath, NPath sysrootPath)
        {
            var ndkPath = AndroidConfig.GradleProjectCreateInfo.AndroidNDKPath;

            if (architecture is ARMv7Architecture)
            {
                return new AndroidNdkToolchain(AndroidNdk.LocatorArmv7.UseSpecific(ndkPath));
            }

            if (architecture is Arm64Architecture)
            {
                return new AndroidNdkToolchain(AndroidNdk.LocatorArm64.UseSpecific(ndkPath));
            }

            if (architecture is x86Architecture)
            {
                return new AndroidNdkToolchain(AndroidNdk.Locatorx86.UseSpecific(ndkPath));
            }

            if (architecture is x64Architecture)
            {
                return new AndroidNdkToolchain(AndroidNdk.Locatorx64.UseSpecific(ndkPath));
            }

            throw new Exception($"Unknown Android Il2Cpp architecture {architecture.DisplayName}");
        }

        /// <summary>
        /// PAC/BTI follows EnableArmv9SecurityFeatures for every architecture requested, not only
        /// arm64. The rest of the data comes unchanged from the base implementation.
        /// </summary>
        protected override IL2CPPExeBuildProgramData Il2CppDataFor(NPath libraryOutputFile, Architecture architecture)
        {
            var il2CppExeBuildProgramData = base.Il2CppDataFor(libraryOutputFile, architecture);
            // Again, mess with stuff that is behind the context.
            il2CppExeBuildProgramData.CompilationRequest.Settings.EnableArmPacBti = EnableArmv9SecurityFeatures;
            return il2CppExeBuildProgramData;
        }

        /// <summary>
        /// IL2CPP symbol and support files per architecture, filled while built native programs are
        /// deployed and read by CollectSymbols. A later program for the same architecture replaces
        /// the earlier entry, and an architecture never deployed contributes no IL2CPP symbols.
        /// </summary>
        private readonly Dictionary<AndroidArchitecture, NPath[]> m_Il2CppSymbols = new Dictionary<AndroidArchitecture, NPath[]>();

        /// <summary>
        /// For each built program, the toolchain identifies the device type and its symbol and
        /// support files are recorded for CollectSymbols. The program is then deployed into
        /// deployDirectory/&lt;ABI&gt;, and a copy action places the deployed file at
        /// deployDirectory/&lt;ABI&gt;/libil2cpp.so. Only the copy nodes are returned.
        /// </summary>
        protected override IEnumerable<NPath> SetupPostProcessingAndDeploymentOfIl2CppPrograms(IReadOnlyDictionary<ToolChain, BuiltNativeProgram> builtNativePrograms, NPath deployDirectory)
        {
            foreach (var program in builtNativePrograms)
            {
                var toolchain = program.Key;
                var builtNativeProgram = program.Value;

                var deviceType = AndroidUtils.GetAndroidTargetDeviceType(toolchain);
                m_Il2CppSymbols[deviceType.TargetArchitecture] = builtNativeProgram.Symbols.Files.Concat(builtNativeProgram.SupportFiles.Files).ToArray();

                NPath source = builtNativeProgram.DeployTo(deployDirectory.Combine(deviceType.ABI)).Path;
                string destination = $"{deployDirectory}/{deviceType.ABI}/{GameAssemblyName}";

                yield return CopyTool.Instance().Setup(destination, source);
            }
        }

        /// <summary>
        /// Copies libil2cpp.so for each device type's ABI from the IL2CPP output into jniLibs and
        /// registers it as a shadow file. The source folder uses the device type's own ABI, not the
        /// corrected one.
        /// </summary>
        protected override IEnumerable<NPath> SetupCopyIl2CppLibraries(NPath il2CppOutputPath)
        {
            foreach (var deviceType in DeviceTypes)
            {
                var il2CppGameAssembly = Backend.Current.SetupCopyFile($"{LibrarySrcMainJniLibs}/{deviceType.ABI}/{GameAssemblyName}",
                                                                        $"{il2CppOutputPath}/{deviceType.ABI}/{GameAssemblyName}");
                ShadowFiles.Add(il2CppGameAssembly);

                yield return il2CppGameAssembly;
            }
        }

        #endregion

        #region IL2CPP Command Line

        /// <summary>
        /// Only static library plugins are linked into IL2CPP, and only when their declared
        /// architecture parses to the target. A plugin with an empty architecture parses to null
        /// and is left out.
        /// </summary>
        bool CanLinkPlugin(Plugin plugin, Architecture architecture)
        {
            var fileName = plugin.AssetPath.ToNPath();
            var result = fileName.HasExtension(AndroidProjectExtensions.StaticLibrary);

            if (!result)
                return false;

            // this would throw if it's an unknown architecture name, appropriate?
            return ParseArchitecture(plugin.Architecture) == architecture;
        }

        /// <summary>
        /// Runs IL2CPP setup once and builds one compile command line per architecture by changing
        /// the shared request's Architecture and AdditionalLibraries before each call. Each list is
        /// therefore captured before the next change, and the request ends holding the last
        /// architecture's values. Generated sources are read once, on the first iteration. With no
        /// architectures, the method returns null and arguments stays empty.
        /// </summary>
        protected IEnumerable<NPath> SetupIl2CppIdeCommandLine(Architecture[] architectures, out Dictionary<Architecture, List<string>> arguments, out BuildConfiguration configuration)
        {
            arguments = new Dictionary<Architecture, List<string>>();

            var setup = SetupIl2Cpp(GameAssemblyName);
            List<NPath> files = null;

            var plugins = m_Context.InputData.Get<PluginsData>().Plugins;

            configuration = setup.Il2CppData.CompilationRequest.Settings.Configuration;
            foreach (var architecture in architectures)
            {
                var compilationRequest = setup.Il2CppData.CompilationRequest;
                compilationRequest.Architecture = architecture.DisplayName;

                compilationRequest.AdditionalLibraries = plugins
                    .Where(p => CanLinkPlugin(p, architecture))
                    .Select(p => p.DestinationPath)
                    .ToArray();

                var args = setup.BuildLogic.IL2CPPCompileCppCommandLineFor(compilationRequest, setup.Il2CppData.SettingsForConversionAndCompilation).ToList();

                // This is pretty nasty/cryptic
                args.Add("--generatedcppdir=\"Il2CppOutputProject/Source/il2cppOutput\"");
                arguments[architecture] = args;

                if (files == null)
                    files = setup.ConversionResult.GeneratedCode.Sources.ValuesWithoutCondition.ToList();
            }

            return files;
        }

        /// <summary>
        /// Removes surrounding quotes and returns only the file name, so a quoted /x/libfoo.a gives
        /// libfoo.a.
        /// </summary>
        private string ExtractFileName(string commandLineArgument)
        {
            commandLineArgument = commandLineArgument.Trim('"');
            return commandLineArgument.ToNPath().FileName;
        }

        /// <summary>
        /// Turns per-architecture IL2CPP arguments into one shared list of Gradle script
        /// expressions. Architecture-specific parts are replaced with the script's workingDir, abi,
        /// architecture and configuration variables, so the rewritten lists must become identical
        /// across architectures. Additional libraries are moved into staticLibraryFileNames per
        /// architecture instead. The result holds each distinct argument once, plus the cache
        /// directory and NDK path expressions.
        /// </summary>
        private string[] AdjustCommandLineForGradle(Dictionary<Architecture, List<string>> arguments, string[] acceptableIl2CppTargets, out Dictionary<Architecture, List<string>> staticLibraryFileNames)
        {
            var counts = new Dictionary<string, int>();
            staticLibraryFileNames = new Dictionary<Architecture, List<string>>();

            // Drops the library folder name and its separator from the project-relative constants,
            // making them relative to the library module. For a name of N characters, the first N
            // + 1 characters are removed, then separators are made forward slashes.
            var root = AndroidProjectGradle.LibraryName.Length + 1;
            var generatedCode = Unity.Android.Gradle.AndroidUtils.ForwardSlashes(AndroidProjectGradle.LibrarySrcMain.Substring(root));
            var jniLibs = Unity.Android.Gradle.AndroidUtils.ForwardSlashes(AndroidProjectGradle.LibrarySrcMainJniLibs.Substring(root));
            var jniStaticLibs = Unity.Android.Gradle.AndroidUtils.ForwardSlashes(AndroidProjectGradle.LibrarySrcMainJniStaticLibs.Substring(root));

            // Gradle expression for an intermediate folder per ABI and configuration; profiler
            // output and the IL2CPP cache are placed inside it.
            var intermediateOutputPath = "workingDir + \"/build/il2cpp_\"+ abi + \"_\" + configuration";
            foreach (var pair in arguments)
            {
                var architecture = pair.Key;
                staticLibraryFileNames[architecture] = new List<string>();
                foreach (var argument in pair.Value)
                {
                    var arg = argument;

                    // The architecture value must be one of the accepted targets, otherwise the
                    // build fails listing them; it is then replaced by the script's architecture
                    // variable.
                    if (arg.StartsWith(IL2CppCmdArgArchitecture))
                    {
                        var target = arg.Substring(IL2CppCmdArgArchitecture.Length);
                        if (!acceptableIl2CppTargets.Contains(target))
                        {
                            throw new Exception($"Unrecognized il2cpp target '{target}', acceptable values are " +
                                                $"'{string.Join(", ", acceptableIl2CppTargets)}'");
                        }

                        arg = "\"" + IL2CppCmdArgArchitecture + "\" + architecture";
                    }
                    else if (arg.StartsWith(IL2CppCmdArgAdditionalLibraries))
                    {
                        staticLibraryFileNames[architecture].Add(ExtractFileName(arg.Substring(IL2CppCmdArgAdditionalLibraries.Length)));
                        continue;
                    }
                    else if (arg.StartsWith(IL2CppCmdArgOutputPath))
                    {
                        arg = $"\"{IL2CppCmdArgOutputPath}\" + workingDir + \"/{jniLibs}/\" + abi + \"/{GameAssemblyName}\"";
                    }
                    else if (arg.StartsWith(IL2CppCmdArgBaseLibDirectory))
                    {
                        arg = $"\"{IL2CppCmdArgBaseLibDirectory}\" + workingDir + \"/{jniStaticLibs}/\" + abi";
                    }
                    else if (arg.StartsWith(IL2CppCmdArgBaseGenerateCppDir))
                    {
                        var subDirectory = arg.Substring(IL2CppCmdArgBaseGenerateCppDir.Length).Trim('\"');
                        arg = $"\"{IL2CppCmdArgBaseGenerateCppDir}\" + workingDir + \"/{generatedCode}/{subDirectory}\"";
                    }
                    else if (arg.StartsWith(IL2CppCmdArgConfiguration))
                    {
                        arg = "\"" + IL2CppCmdArgConfiguration + "\" + configuration";
                    }
                    else if (arg.StartsWith(IL2CppCmdArgProfilerOutputFile))
                    {
                        arg = $"\"{IL2CppCmdArgProfilerOutputFile}\" + {intermediateOutputPath} + \"/il2cpp_conv.traceevents\"";
                    }
                    else if (arg.StartsWith(IL2CppCmdArgDataFolder))
                    {
                        arg = $"\"{IL2CppCmdArgDataFolder}\" + workingDir + \"/{generatedCode}/Il2CppOutputProject/Source/il2cppOutput/data\"";
                    }
                    else
                    {
                        // Any other argument is quoted as a literal, so it must be the same text
                        // for every architecture.
                        arg = "\"" + arg + "\"";
                    }

                    // Counts each rewritten argument across all architectures.
                    if (!counts.ContainsKey(arg))
                        counts[arg] = 1;
                    else
                        counts[arg]++;
                }
            }

            int numArchitectures = arguments.Keys.Count;

            // Each argument must occur exactly once per architecture. With two architectures, an
            // argument found only in the arm64 list counts 1 and throws. One repeated within each
            // list counts 4 and also throws, as does any repeat with a single architecture.
            foreach (var pair in counts)
            {
                if (pair.Value != numArchitectures)
                    throw new Exception("IL2CPP Command Line argument " + pair.Key + " was not used for all architectures,");
            }

            // Gradle will put intermediate files here
            var cacheDirectory = $"\"{IL2CppCmdArgCacheDirectory}\" + {intermediateOutputPath} + \"/il2cpp_cache\"";
            // The cache directory and NDK path are added after the check with a matching count, so
            // each appears once in the returned keys.
            counts[cacheDirectory] = numArchitectures;

            // Gradle will pass this in from /local.properties
            var ndkPath = "\"--tool-chain-path=\" + android.ndkDirectory";
            counts[ndkPath] = numArchitectures;

            return counts.Keys.ToArray();
        }

        #endregion

        /// <summary>
        /// Copies baselib.a for each device type into jniStaticLibs/&lt;ABI&gt;, reading it from
        /// the corrected ABI folder of the variation's static libraries.
        /// </summary>
        private IEnumerable<NPath> SetupBuiltinStaticLibs()
        {
            const string baseLib = "baselib.a";
            foreach (var deviceType in DeviceTypes)
            {
                var abi = AndroidTargetDeviceType.GetCorrectDeviceType(deviceType, EnableArmv9SecurityFeatures).ABI;
                yield return CopyTool.Instance().Setup(LibrarySrcMainJniStaticLibs.Combine(deviceType.ABI, baseLib), VariationStaticLibsDirectory.Combine(abi, baseLib));
            }
        }


        /// <summary>
        /// Prepares an exported Gradle project to run IL2CPP itself. Static libs, generated C++
        /// sources, IL2CPP project files and il2cpp_root are copied under the library module, and
        /// IL2CPP data goes to the player data folder. The Gradle-ready command line is stored in
        /// the project create info.
        /// </summary>
        private IEnumerable<NPath> SetupIL2CPPForExportProject()
        {
            var files = new List<NPath>();

            files.AddRange(SetupBuiltinStaticLibs());

            // Static libraries are suffixed with the Android 'il2cppArchitecture', except for lib_burst_generated.a which is suffiexed with ARMV7 currently :/
            var acceptableIl2CppTargets = DeviceTypes.Select(a => a.Il2CppArchitecture).Concat(new[] { "arm32" }).ToArray();
            // Architectures follows DeviceTypes, so each device type contributes one command line.
            var generatedSources = SetupIl2CppIdeCommandLine(Architectures, out var output, out var configuration);
            var arguments = AdjustCommandLineForGradle(output, acceptableIl2CppTargets, out var staticLibraryFileNames);

            // Maps a generated source into the project layout: <Il2CppOutput>/cpp/Foo.cpp becomes
            // LibrarySrcMain/Il2CppOutputProject/Source/il2cppOutput/Foo.cpp, the folder the
            // generatedcppdir argument points to.
            Func<NPath, NPath> mapPathToProject = p => $"Il2CppOutputProject/Source/il2cppOutput/{p.RelativeTo($"{base.Il2CppOutput}/cpp")}".ToNPath();
            files.AddRange(generatedSources.Select(p => CopyTool.Instance().Setup($"{LibrarySrcMain}/{mapPathToProject(p)}", p)));

            //< copy the project files
            var destinationPath = $"{LibrarySrcMain}/Il2CppOutputProject";
            files.AddRange(base.SetupCopyIl2CppContentsForIDEProject(destinationPath, "build", "external", "libil2cpp", "libmono"));

            //< copy the il2cpp_root into the IL2CPP directory of the project
            const string il2cppRootDirName = "il2cpp_root";
            var dst = (NPath) $"{destinationPath}/IL2CPP/{il2cppRootDirName}";
            files.Add(CopyTool.Instance().Setup(dst, $"{base.EditorConfig.Il2CppDir}/{il2cppRootDirName}"));

            // copy the data directory
            var dataFiles = FilesHelper.SetupCopyOfGeneratedFilesInDirectory(
                $"{PlayerDataDir}/{PlayerIl2CppDataDir}",
                $"{Il2CppOutput}/data").ToArray();
            // IL2CPP data files also feed the app GUID, so this must run before SetupAppGuid.
            AddAppGuidInputFiles(dataFiles);
            files.AddRange(dataFiles);

            //< generate the settings and drop it somewhere we can access it to generate the gradle settings.
            var il2CppConfig = new AndroidIL2CppConfiguration
            {
                Name = configuration.ToString(),
                IL2CppBinaryPathWithoutExtension = "\"/src/main/Il2CppOutputProject/IL2CPP/build/deploy/il2cpp\"",
                IL2CppCommandLineArguments = arguments,
                ABI = staticLibraryFileNames.Select(p => new AndroidIL2CppConfigurationABI
                {
                    Architecture = AndroidUtils.GetAndroidArchitecture(p.Key),
                    StaticLibraries = p.Value.ToArray()
                }).ToArray()
            };

            // Stored on the shared GradleProjectCreateInfo object, which SetupGradleProjectFiles
            // passes to the project generator. SetupPlayerBuild calls this method before
            // SetupGradleProject so the setting is already in place.
            this.AndroidConfig.GradleProjectCreateInfo.IL2CppConfiguration = il2CppConfig;
            return files;
        }

        #endregion

        #region Engine Code
        /// <summary>
        /// Intermediate folder for relinking libunity: objects and the unstripped, stripped,
        /// .dbg.so and .sym.so outputs are kept under per-ABI subfolders here.
        /// </summary>
        private NPath SharedLibraryArtifacts => m_Artifacts.Combine("libunity");

        /// <summary>
        /// Fills placeholders in response file text for one ABI. $(UNITY_LIBS) becomes the
        /// variation's Libs/&lt;abi&gt; and $(UNITY_COMMONSTATICLIBS) the common static libs
        /// folder. {HOST_EXE} becomes .exe on a Windows host and nothing elsewhere, so
        /// tool{HOST_EXE} turns into tool.exe or tool.
        /// </summary>
        private string PathTemplateContents(string template, string abi)
        {
            template = template.Replace("$(UNITY_LIBS)", VariationLibsDirectory.Combine(abi).ToString());
            template = template.Replace("$(UNITY_COMMONSTATICLIBS)", VariationCommonStaticLibsDirectory.ToString());
            template = template.Replace("{HOST_EXE}", AndroidConfig.GradleProjectCreateInfo.HostPlatform == AndroidHostPlatform.Windows ? ".exe" : string.Empty);

            return template;
        }

        /// <summary>
        /// Declares one clang compile of sourceFilePath to &lt;artifacts&gt;/libunity/&lt;corrected
        /// ABI&gt;/&lt;name&gt;.o. The arguments are the -o and -c lines followed by that ABI's
        /// compile.rsp, which is read at setup time and has its placeholders filled. The text is
        /// split on line breaks with empty lines dropped, so each line becomes one argument. A null
        /// or empty source path throws before anything is declared.
        /// </summary>
        private NPath SetupCompile(AndroidSharedLibraryConfiguration config, string name, AndroidTargetDeviceType deviceType, NPath sourceFilePath)
        {
            var abi = AndroidTargetDeviceType.GetCorrectDeviceType(deviceType, EnableArmv9SecurityFeatures).ABI;

            var artifactsABI = SharedLibraryArtifacts.Combine(abi);
            var outputObjectFile = artifactsABI.Combine(name + ".o");

            if (sourceFilePath == null || string.IsNullOrEmpty(sourceFilePath.ToString()))
                throw new Exception($"Failed to generate response file '{outputObjectFile}', because the source file path was empty");

            var responseFileContents = $"-o \"{outputObjectFile}\"\n" +
                $"-c \"{sourceFilePath}\"\n";

            var responseFile = VariationStaticLibsDirectory.Combine(abi, "compile.rsp");
            responseFileContents += responseFile.ReadAllText();
            responseFileContents = PathTemplateContents(responseFileContents, abi);

            var responseFileLines = responseFileContents.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Backend.Current.AddAction(
                $"Compile {outputObjectFile.FileNameWithoutExtension}",
                new[] { outputObjectFile },
                new[] { responseFile, sourceFilePath, config.ClangPath },
                config.ClangPath.InQuotes(),
                responseFileLines,
                true,null,null,true);

            return outputObjectFile;
        }

        /// <summary>
        /// Links inputFiles with clang into
        /// &lt;artifacts&gt;/libunity/&lt;ABI&gt;/unstripped/&lt;name&gt;.so. The output folder
        /// uses the device type's own ABI, while link.rsp is read from the corrected ABI. Each
        /// input is one quoted line before the response file's contents, and the inputs, response
        /// file and clang all count as action inputs.
        /// </summary>
        private NPath SetupLink(AndroidSharedLibraryConfiguration config, string name, AndroidTargetDeviceType deviceType, IReadOnlyList<NPath> inputFiles)
        {
            var abi = deviceType.ABI;
            var correctDeviceType = AndroidTargetDeviceType.GetCorrectDeviceType(deviceType, EnableArmv9SecurityFeatures);
            var correctAbi = correctDeviceType.ABI;

            var artifactsABI = SharedLibraryArtifacts.Combine(abi);
            var outputSharedObject = artifactsABI.Combine("unstripped", name + ".so");

            var responseBuilder = new StringBuilder();

            responseBuilder.AppendLine($"--output \"{outputSharedObject}\"");
            foreach (var file in inputFiles)
                responseBuilder.AppendLine(file.InQuotes());

            var responseFile = VariationStaticLibsDirectory.Combine(correctAbi, "link.rsp");
            responseBuilder.AppendLine(
                PathTemplateContents(responseFile.ReadAllText(), correctAbi));

            var responseFileLines = responseBuilder.ToString().Split(
                new[] { "\r", "\n" },
                StringSplitOptions.RemoveEmptyEntries);

            Backend.Current.AddAction(
                $"Link {outputSharedObject.FileNameWithoutExtension}",
                new[] { outputSharedObject },
                inputFiles.Concat(new[] { responseFile, config.ClangPath }).ToArray(),
                config.ClangPath.InQuotes(),
                responseFileLines,
                true,
                null,
                null,
                true);

            return outputSharedObject;
        }

        /// <summary>
        /// Chains four actions from the unstripped library: keep debug info only into
        /// &lt;name&gt;.dbg.so, strip that into &lt;name&gt;.sym.so, strip the library itself into
        /// stripped/&lt;name&gt;.so, then add the .note.unity section and a debug link to the
        /// .sym.so, producing jniLibs/&lt;ABI&gt;/&lt;name&gt;.so. Only that final file is
        /// returned; the .dbg.so and .sym.so stay in the artifacts for CollectSymbols.
        /// </summary>
        private IEnumerable<NPath> SetupStrip(AndroidSharedLibraryConfiguration config, string name, AndroidTargetDeviceType deviceType, NPath unstrippedSharedLibraryPath)
        {
            var abi = deviceType.ABI;

            var artifactsABI = SharedLibraryArtifacts.Combine(abi);
            var dbgFilePath = artifactsABI.Combine(name + ".dbg.so");
            var symFilePath = artifactsABI.Combine(name + ".sym.so");
            var outputFilePath = LibrarySrcMainJniLibs.Combine(abi, name + ".so");
            var strippedFilePath = artifactsABI.Combine("stripped",name + ".so");
            var noteFilePath = VariationCommonStaticLibsDirectory.Combine("note_unity");

            // Development builds remove only debug sections. Otherwise an empty argument is
            // passed, leaving strip's default behaviour.
            var stripFlags = PlayerBuildConfig.Development ? "--strip-debug" : string.Empty;
            var abiTools = config.GetABITools(deviceType);

            Backend.Current.AddAction(
                $"Generate {dbgFilePath} from {unstrippedSharedLibraryPath}",
                new[] {dbgFilePath},
                new[] {unstrippedSharedLibraryPath, (NPath)abiTools.ObjCopyPath},
                abiTools.ObjCopyPath.InQuotes(),
                new[]
                {
                    "--only-keep-debug",
                    unstrippedSharedLibraryPath.InQuotes(), dbgFilePath.InQuotes()
                },
                false,
                null,
                null,
                true);

            Backend.Current.AddAction(
                $"Generate {symFilePath} from {dbgFilePath}",
                new[] {symFilePath},
                new[] {dbgFilePath, (NPath)abiTools.ObjCopyPath},
                abiTools.ObjCopyPath.InQuotes(),
                new[]
                {
                    "--strip-debug",
                    dbgFilePath.InQuotes(), symFilePath.InQuotes()
                },
                false,
                null,
                null,
                true);

            Backend.Current.AddAction(
                $"Stripping {unstrippedSharedLibraryPath} -> {strippedFilePath}",
                new[] { strippedFilePath },
                new[] { unstrippedSharedLibraryPath, (NPath)abiTools.StripPath },
                abiTools.StripPath.InQuotes(),
                new[]
                {
                    stripFlags,
                    $"-o {strippedFilePath.InQuotes()}",
                    unstrippedSharedLibraryPath.InQuotes()
                },
                false,
                null,
                null,
                true);

            // The .sym.so is listed as an input because the output records a debug link to it.
            Backend.Current.AddAction(
                $"Adding note {strippedFilePath} -> {outputFilePath}",
                new[] { outputFilePath },
                new[] { strippedFilePath, noteFilePath, symFilePath, (NPath)abiTools.ObjCopyPath },
                abiTools.ObjCopyPath.InQuotes(),
                new[]
                {
                    strippedFilePath.InQuotes(), outputFilePath.InQuotes(), "--add-section .note.unity=" + noteFilePath.InQuotes(),
                    "--add-gnu-debuglink=" + symFilePath.InQuotes()
                },
                false,
                null,
                null,
                true);

            yield return outputFilePath;
        }

        /// <summary>
        /// For each device type, compiles the code stripping registration sources and links them
        /// with the variation's libunityruntime.a and the common libunityexternal.a into libunity.
        /// It then strips the result and attaches the final jniLibs copy to the player files alias.
        /// Registration files are requested and compiled again for every device type.
        /// </summary>
        private IEnumerable<NPath> SetupLibUnityLibrary()
        {
            var config = m_Context.InputData.Get<AndroidSharedLibraryConfiguration>();

            const string libunity = "libunity";

            foreach (var deviceType in DeviceTypes)
            {
                var inputFiles = new List<NPath>();

                foreach (var file in SetupRegistrationFilesForCodeStripping())
                    inputFiles.Add(SetupCompile(config, file.FileNameWithoutExtension, deviceType, file));

                var correctAbi = AndroidTargetDeviceType.GetCorrectDeviceType(deviceType, EnableArmv9SecurityFeatures).ABI;

                // libunityruntime.a comes from the corrected ABI folder, while libunityexternal.a
                // uses the device type's own ABI.
                inputFiles.Add(VariationStaticLibsDirectory.Combine(correctAbi, "libunityruntime.a"));
                inputFiles.Add(VariationCommonStaticLibsDirectory.Combine(deviceType.ABI, "libunityexternal.a"));
                var unstripped = SetupLink(config, libunity, deviceType, inputFiles);
                foreach(var finalFile in SetupStrip(config, libunity, deviceType, unstripped))
                {
                    Backend.Current.AddAliasDependency(AndroidProjectGradle.SourceBuildPlayerFilesAlias, finalFile);
                    yield return finalFile;
                }
            }
        }

        #endregion

        #region OBB

        /// <summary>
        /// One OBB entry: the source file, its path inside the archive, and whether it is stored
        /// compressed.
        /// </summary>
        private class ObbArchiveFile
        {
            public NPath SourcePath;
            public NPath DestinationRelativePath;
            public ZipArchiveContents.Compression Compression;
        }

        private NPath ObbIntermediatePath => m_Artifacts.Combine("Obb");

        /// <summary>
        /// Gradle's built-in no-compress entries with the first character of each removed, computed
        /// once on first access.
        /// </summary>
        private IReadOnlyList<string> BuiltinNoCompressExtensions
        {
            get
            {
                if(m_BuiltinNoCompressExtensions == null)
                {
                    m_BuiltinNoCompressExtensions = AndroidProjectGradle.BuiltinNoCompress
                        .Select(p => p.Substring(1))
                        .ToList();
                }
                return m_BuiltinNoCompressExtensions;
            }
        }
        private List<string> m_BuiltinNoCompressExtensions = null;

        private IReadOnlyList<string> NoCompressFileExtensions
        {
            get
            {
                if (m_NoCompressFileExtensions == null)
                {
                    m_NoCompressFileExtensions = AndroidConfig.GradleProjectCreateInfo.NoCompressOptions.FileExtensions.ToList();
                }
                return m_NoCompressFileExtensions;
            }
        }
        private List<string> m_NoCompressFileExtensions = null;

        private IReadOnlyList<string> NoCompressRelativeFilePaths
        {
            get
            {
                if (m_NoCompressRelativeFilePaths == null)
                {
                    // Configured relative paths are prefixed with the assets folder and a slash,
                    // so they compare directly with the OBB destination paths built in
                    // AddFileToObbArchive.
                    m_NoCompressRelativeFilePaths = AndroidConfig.GradleProjectCreateInfo.NoCompressOptions.RelativeFilePaths
                        .Select(p => AndroidProjectGradle.Assets + "/" + p)
                        .ToList();
                }
                return m_NoCompressRelativeFilePaths;
            }
        }
        private List<string> m_NoCompressRelativeFilePaths = null;
        private readonly List<ObbArchiveFile> m_ObbFiles = new List<ObbArchiveFile>();

        /// <summary>
        /// Exported projects keep &lt;Product&gt;.main.obb inside the library module, and per-CPU
        /// APK builds put it in the destination folder. Otherwise it sits beside the output with
        /// the output's base name, so Builds/Game.apk gives Builds/Game.main.obb.
        /// </summary>
        private NPath ObbPath
        {
            get
            {
                if (PlayerBuildConfig.GenerateIdeProject)
                    return (NPath) $"{Library}/{PlayerBuildConfig.ProductName}.main.obb";

                if (AndroidConfig.GradleProjectCreateInfo.BuildApkPerCpuArchitecture)
                    return (NPath)$"{DestinationPath}/{PlayerBuildConfig.ProductName}.main.obb";

                return (NPath) $"{DestinationPath.Parent}/{DestinationPath.FileNameWithoutExtension}.main.obb";
            }
        }

        /// <summary>
        /// Batch script that pushes the OBB to a device with adb, trying three storage folders in
        /// order and stopping at the first push that returns error level 0. If all pushes fail, it
        /// prints FAILURE and exits with -1. The device file name is
        /// main.&lt;VersionCode&gt;.&lt;PackageName&gt;.obb. The local file is named without a
        /// folder, so the script expects to run from where it is written, beside the OBB.
        /// </summary>
        private string GenerateWindowsPushObbBatch()
        {
            string[] storageLocations = {
                                         "/mnt/shell/emulated",
                                         "/mnt/shell/emulated/0/Android",
                                         "/sdcard/Android",
                                     };

            var info = AndroidConfig.GradleProjectCreateInfo;
            var outputName = $"main.{info.VersionCode}.{info.PackageName}.obb";

            var builder = new StringBuilder();

            // The adb path uses backslashes for the Windows script, while device paths use forward
            // slashes.
            var adbLocation = Unity.Android.Gradle.AndroidUtils.BackwardsSlashes(System.IO.Path.Combine(AndroidConfig.GradleProjectCreateInfo.AndroidSDKPath, "platform-tools/adb.exe"));
            var inputName = ObbPath.FileName;
            builder.AppendLine("echo off");
            foreach (var storageLocation in storageLocations)
            {
                var outputPath = Unity.Android.Gradle.AndroidUtils.ForwardSlashes(System.IO.Path.Combine(storageLocation, "obb", info.PackageName, outputName));
                builder.AppendLine($"echo Attempting to push to {storageLocation}");
                builder.AppendLine($"\"{adbLocation}\" push \"{inputName}\" \"{outputPath}\"");
                builder.AppendLine($"if \"%ERRORLEVEL%\"==\"0\" GOTO Success");
                builder.AppendLine("echo ---------------------------------------------");
            }
            builder.AppendLine(":Failure");
            builder.AppendLine("echo FAILURE");
            builder.AppendLine("pause");
            builder.AppendLine("exit -1");
            builder.AppendLine(":Success");
            builder.AppendLine("echo SUCCESS");
            builder.AppendLine("pause");

            return builder.ToString();
        }

        /// <summary>
        /// Only OBB mode builds this. A GUID file is generated from the sources collected so far,
        /// and each entry is copied into the intermediate Obb folder under its archive path. The
        /// copies are then zipped to ObbPath, with compressed and stored sets kept apart. Entries
        /// added after this runs are not included, so it must follow all data file setup, as in
        /// SetupPlayerBuild.
        /// </summary>
        private IEnumerable<NPath> SetupObbFile()
        {
            if (AndroidConfig.ApplicationSplitMode != AndroidApplicationSplitMode.Obb)
                yield break;

            if (AndroidConfig.GradleProjectCreateInfo.HostPlatform == AndroidHostPlatform.Windows && PlayerBuildConfig.GenerateIdeProject)
                yield return TextFile.Setup(ObbPath.Parent.Combine("PushObb.cmd"), GenerateWindowsPushObbBatch());

            var name = "unity_obb_guid";
            var obbGuidFile = GuidGenerator.Setup($"{LibrarySrcMainAssets}/{name}", m_ObbFiles.Select(o => o.SourcePath));
            // The GUID file itself is stored uncompressed at the archive root as unity_obb_guid.
            m_ObbFiles.Add(new ObbArchiveFile()
            {
                SourcePath = obbGuidFile,
                DestinationRelativePath = (NPath) name,
                Compression = ZipArchiveContents.Compression.Uncompressed
            });

            var inputFiles = m_ObbFiles.Select(file => new ObbArchiveFile
            {
                SourcePath = CopyTool.Instance().Setup(ObbIntermediatePath.Combine(file.DestinationRelativePath), file.SourcePath),
                Compression = file.Compression
            }).ToArray();

            yield return SevenZip.SetupWithUncompressedInputs(this, ObbIntermediatePath, SevenZip.CompressionFormat.Zip, ObbPath,
                inputFiles.Where(o => o.Compression == ZipArchiveContents.Compression.Compressed).Select(o => o.SourcePath),
                inputFiles.Where(o => o.Compression == ZipArchiveContents.Compression.Uncompressed).Select(o => o.SourcePath));
        }

        /// <summary>
        /// Only in OBB mode. Files with the UnityExp extension always go to the OBB; other files do
        /// too unless they are resources of the first scene, which are copied normally instead.
        /// </summary>
        private bool FileBelongsInObb(NPath dataRelativePath)
        {
            if (AndroidConfig.ApplicationSplitMode != AndroidApplicationSplitMode.Obb)
                return false;

            if (dataRelativePath.Extension == UnityExpExtension)
                return true;

            return !AndroidProjectGradle.IsFirstSceneResource(dataRelativePath.ToString());
        }

        /// <summary>
        /// An entry is stored uncompressed if its extension is in the built-in or configured
        /// no-compress lists, or if its full archive path equals a configured relative path.
        /// </summary>
        private bool ShouldNotBeCompressed(NPath path)
        {
            return BuiltinNoCompressExtensions.Any(path.HasExtension) ||
                NoCompressFileExtensions.Any(path.HasExtension) ||
                NoCompressRelativeFilePaths.Contains(path.ToString());
        }

        /// <summary>
        /// Returns false when the file stays outside the OBB, so the caller copies it normally.
        /// Compression is decided on the final archive path, after a UnityExp extension has been
        /// removed.
        /// </summary>
        private bool AddFileToObbArchive(NPath dataRelativePath, NPath srcFile)
        {
            if (!FileBelongsInObb(dataRelativePath))
                return false;

            NPath dstFilePath;
            if (dataRelativePath.IsChildOf(AndroidProjectGradle.StreamingAssets))
            {
                // Don't think streaming assets have their own folder in OBB
                dstFilePath = (NPath)$"{AndroidProjectGradle.Assets}/{dataRelativePath.RelativeTo(AndroidProjectGradle.StreamingAssets)}";
            }
            else
            {
                // OBB has its contents located in root folder, but still there's
                // this bin/Data folder in the beginning
                dstFilePath = (NPath) $"{AndroidProjectGradle.AssetsBinData}/{dataRelativePath}";
                if (dstFilePath.HasExtension(UnityExpExtension))
                    dstFilePath = dstFilePath.ChangeExtension("");
            }

            ZipArchiveContents.Compression comp = ShouldNotBeCompressed(dstFilePath) ?
                ZipArchiveContents.Compression.Uncompressed :
                ZipArchiveContents.Compression.Compressed;

            m_ObbFiles.Add(new ObbArchiveFile
            {
                SourcePath = srcFile,
                DestinationRelativePath = dstFilePath,
                Compression = comp
            });

            return true;
        }

        /// <summary>
        /// Files with the .assets extension or names starting with level are split before
        /// placement, except under StreamingAssets.
        /// </summary>
        internal static bool ShouldSplitFile(NPath file) => (file.HasExtension("assets") || file.FileName.StartsWith("level")) && !file.IsChildOf(AndroidProjectGradle.StreamingAssets);

        #endregion

        /// <summary>
        /// The order matters. IL2CPP export sets IL2CppConfiguration before SetupGradleProject, and
        /// the data stages fill the asset pack, OBB, shadow and GUID lists before
        /// SetupCopyAssetPackFiles, SetupObbFile, SetupPramShadowFilesDeclarationFile and
        /// SetupAppGuid consume them. AddRange enumerates each lazy stage immediately, so the
        /// declarations happen in this sequence.
        /// </summary>
        public override IEnumerable<NPath> SetupPlayerBuild()
        {
            var nodes = base.SetupPlayerBuild().ToList();

            // Only exported IL2CPP projects get the in-project IL2CPP setup.
            if (AndroidConfig.ScriptingImplementation == AndroidScriptingImplementation.IL2CPP && PlayerBuildConfig.GenerateIdeProject)
            {
                nodes.AddRange(SetupIL2CPPForExportProject());
            }

            nodes.AddRange(SetupCopyDefaultResources());
            if (AndroidConfig.ApplicationSplitMode == AndroidApplicationSplitMode.AssetPack)
                nodes.AddRange(SetupCopyAssetPackFiles());
            nodes.AddRange(SetupGradleProject());
            nodes.AddRange(SetupGradleResources());
            nodes.AddRange(SetupCopyEngineNativeLibraryFilesAndRegisterShadowFiles());
            nodes.AddRange(SetupObbFile());
            nodes.AddRange(GenerateManifests.Setup(artifactsPath: m_Artifacts.Combine("Manifest"), ProjectPath, PlayerBuildConfig, AndroidConfig, AndroidManifestConfig, m_FeaturesCheckedList));

            // The relinked libunity replaces the prebuilt one skipped in SetupCopyPlayerFiles.
            if (StripEngineCode)
                nodes.AddRange(SetupLibUnityLibrary());

            nodes.AddRange(SetupCopyCustomAssetPacks());
            nodes.AddRange(SetupSymbols());
            nodes.AddRange(SetupPramShadowFilesDeclarationFile());
            nodes.AddRange(SetupAppGuid());

            return nodes;
        }

        /// <summary>
        /// Adds Android results to the base output. The OBB path is set only in OBB mode and the
        /// symbols zip path only when IfCreateSymbolsZip is true; otherwise each is null.
        /// </summary>
        public override void CreateOutputData()
        {
            base.CreateOutputData();

            m_Context.OutputData.Add(new AndroidPlayerBuildProgramOutput
            {
                GradleProjectDir = ProjectPath.ToString(),
                PlayerManagedAssembliesDir = LinkerOutput.ToString(),
                Obb = AndroidConfig.ApplicationSplitMode == AndroidApplicationSplitMode.Obb ? ObbPath.ToString() : null,
                SymbolsPackage = IfCreateSymbolsZip() ? SymbolsPath.ToString() : null,
                Il2CppBackupFolder = PlayerBackupDir.ToString()
            });
        }

        /// <summary>
        /// The player package's Data/unity default resources goes through SetupPlayerDataFile, so
        /// OBB or asset pack routing and the app GUID apply to it as to other data.
        /// </summary>
        private IEnumerable<NPath> SetupCopyDefaultResources()
        {
            var playerSrcResource = "unity default resources";
            var playerDstResource = PlayerBuildConfig.PlayerPackage + "/" + "Data" + "/" + playerSrcResource;

            return SetupPlayerDataFile(playerSrcResource, playerDstResource);
        }
        // Used by PRAM to copy files that should always live outside of obb/other regions (ie fails CanWriteToWritableMediaPath())
        private IEnumerable<NPath> SetupPramShadowFilesDeclarationFile()
        {
            if (!AndroidConfig.PatchPackage)
                yield break;

            // The first line is the player data folder, followed by each shadow file, all relative
            // to the Gradle project and one per line.
            var shadowFilesDeclaration = new StringBuilder();
            shadowFilesDeclaration.AppendLine($"{PlayerDataDir.RelativeTo(GradleProjectPath)}");
            foreach (var shadowFile in ShadowFiles)
            {
                shadowFilesDeclaration.AppendLine($"{shadowFile.RelativeTo(GradleProjectPath)}");
            }

            // We could send this as build program data, but just writing it to disk seemed easier.
            var pramShadowFilesDeclarationFile = GradleProjectPath.Combine("pram-shadow-files");

            yield return TextFile.Setup(pramShadowFilesDeclarationFile, shadowFilesDeclaration.ToString());
        }

        /// <summary>
        /// Routes one data file after splitting, and every file becomes an app GUID input first. In
        /// OBB mode, a file accepted by AddFileToObbArchive is not copied now; in asset pack mode,
        /// every file is recorded for distribution and nothing is copied now. Remaining streaming
        /// assets are copied under the streaming assets folder and registered as shadow files, and
        /// the rest use the base copy.
        /// </summary>
        private IEnumerable<NPath> SetupNonSplittableDataFile(NPath dataRelativePath, NPath srcFile)
        {
            AddAppGuidInputFile(srcFile);

            switch (AndroidConfig.ApplicationSplitMode)
            {
                case AndroidApplicationSplitMode.Obb:
                    if (AddFileToObbArchive(dataRelativePath, srcFile)) return Array.Empty<NPath>();
                    break;
                case AndroidApplicationSplitMode.AssetPack:
                    AddFileToCoreAssetPack(dataRelativePath, srcFile);
                    return Array.Empty<NPath>();
            }

            // Place the file under the streaming assets folder if it is a streaming asset
            if (dataRelativePath.IsChildOf(AndroidProjectGradle.StreamingAssets))
            {
                var streamingAssetsFile = FilesHelper.SetupCopyFile($"{PlayerStreamingAssetsDir}/{dataRelativePath.RelativeTo(AndroidProjectGradle.StreamingAssets)}", srcFile);
                ShadowFiles.Add(streamingAssetsFile);
                return new[] { streamingAssetsFile };
            }

            return base.SetupPlayerDataFile(dataRelativePath, srcFile);
        }

        /// <summary>
        /// Splittable files are cut into pieces under &lt;artifacts&gt;/Split/&lt;path&gt;. Each
        /// piece keeps the original parent folder with its own file name and is routed like an
        /// unsplit file. SelectMany is lazy, so routing happens when the caller enumerates.
        /// </summary>
        protected override IEnumerable<NPath> SetupPlayerDataFile(NPath dataRelativePath, NPath srcFile)
        {
            if (ShouldSplitFile(dataRelativePath))
                return SplitFile.Setup($"{m_Artifacts}/Split/{dataRelativePath}", srcFile)
                    .SelectMany(file => SetupNonSplittableDataFile($"{dataRelativePath.Parent}/{file.FileName}", file));

            return SetupNonSplittableDataFile(dataRelativePath, srcFile);
        }

        /// <summary>
        /// ToArray makes the base copies happen once, and copies whose file name starts with
        /// lib_burst are also registered as shadow files.
        /// </summary>
        protected override IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin = null)
        {
            var pluginFiles = base.SetupCopyPlugin(pluginPath, pluginDest, plugin).ToArray();
            ShadowFiles.AddRange(pluginFiles.Where(p => p.FileName.StartsWith("lib_burst"))); // Dirty hack, since we know that it needs to be in `Native Libraries`

            return pluginFiles;
        }

        /// <summary>
        /// Adds the player package's Tools/AndroidNativeLink.xml to the platform link files.
        /// </summary>
        protected override string[] GetPlatformLinkXmls()
        {
            return new[] { PlayerBuildConfig.PlayerPackage.ToNPath().Combine("Tools", "AndroidNativeLink.xml").ToString()};
        }

        /// <summary>
        /// Android resources are copied from the player package's Apk folder: ids and styles to the
        /// library module, strings to the launcher, then ChromeOS window sizing, icons and memory
        /// advice.
        /// </summary>
        private IEnumerable<NPath> SetupGradleResources()
        {
            var srcAPKResources = new NPath(PlayerBuildConfig.PlayerPackage).Combine("Apk");

            //copy ids
            foreach (var @file in CopyIdsXML(srcAPKResources))
                yield return file;

            //copy styles
            foreach (var @file in CopyStylesXML(srcAPKResources))
                yield return file;

            // copy strings
            foreach (var @file in CopyStringsXML(srcAPKResources))
                yield return file;

            // copy advised window sizing metadata
            foreach (var @file in CopyFreeFormWindowForChromeOSInitialLaunchSize(srcAPKResources))
                yield return file;

            // Copy Icons
            foreach (var @file in CopyIcons(srcAPKResources))
                yield return file;


            // Copy Memory Advice files
            foreach (var @file in CopyMemoryAdvice(srcAPKResources))
                yield return file;
        }



        #region Gradle Project

        /// <summary>
        /// Prefixes recognised by AdjustCommandLineForGradle. Arguments starting with one of them
        /// are rewritten, and others are passed through quoted.
        /// </summary>
        private readonly string IL2CppCmdArgArchitecture = "--architecture=";
        private readonly string IL2CppCmdArgAdditionalLibraries = "--additional-libraries=";
        private readonly string IL2CppCmdArgOutputPath = "--outputpath=";
        private readonly string IL2CppCmdArgCacheDirectory = "--cachedirectory=";
        private readonly string IL2CppCmdArgBaseLibDirectory = "--baselib-directory=";
        private readonly string IL2CppCmdArgBaseGenerateCppDir = "--generatedcppdir=";
        private readonly string IL2CppCmdArgConfiguration = "--configuration=";
        private readonly string IL2CppCmdArgProfilerOutputFile = "--profiler-output-file=";
        private readonly string IL2CppCmdArgDataFolder = "--data-folder=";

        private IEnumerable<NPath> SetupGradleProject()
        {
            //code to auto generate android project that builds the player
            //this includes template files that will be editted as their data is different
            foreach (var @file in SetupGradleProjectFiles())
                yield return @file;

            //then we handle proguard.
            foreach (var @file in SetupProguardFiles())
                yield return @file;

            foreach (var @file in SetupBuiltinJavaFiles())
                yield return @file;

            foreach (var @file in SetupJavaPreloadCode())
                yield return @file;

            foreach (var @file in SetupJarFiles())
                yield return @file;

            foreach (var @file in SetupGradleWrapperFiles())
                yield return @file;
        }

        /// <summary>
        /// Resolves the package-relative Java, Kotlin, library and AAR paths in place on the shared
        /// create info, then declares project generation with the template files as inputs. Asset
        /// pack entries are filled here only: custom packs as on-demand modules, plus core and
        /// streaming packs when a distribution result exists. A value already present throws. Null
        /// and current-directory inputs are dropped before the action is set up.
        /// </summary>
        IEnumerable<NPath> SetupGradleProjectFiles()
        {
            var arguments = new ActionGenerateProjectFiles.Arguments
            {
                ProjectPath = ProjectPath.ToString(),
                Architectures = AndroidConfig.Architectures,
                BuildSystem = AndroidConfig.BuildSystem,
                GradleProjectCreateInfo = AndroidConfig.GradleProjectCreateInfo,
                VisualStudioCreateInfo = AndroidConfig.VisualStudioCreateInfo
            };

            var createInfo = AndroidConfig.GradleProjectCreateInfo;
            foreach (var path in createInfo.JavaSourcePaths)
                path.Path = Packages.Resolve(path.Path).ToString();
            foreach (var path in createInfo.KotlinSourcePaths)
                path.Path = Packages.Resolve(path.Path).ToString();

            for (var i = 0; i < createInfo.AndroidLibraries.Count; i++)
                createInfo.AndroidLibraries[i] = Packages.Resolve(createInfo.AndroidLibraries[i]).ToString();
            for (var i = 0; i < createInfo.AARFiles.Count; i++)
                createInfo.AARFiles[i] = Packages.Resolve(createInfo.AARFiles[i]).ToString();

            var inputFiles = new List<NPath>
            {
                createInfo.UnityLibraryTemplatePath,
                createInfo.LauncherTemplatePath,
                createInfo.BaseProjectTemplatePath,
                createInfo.GradlePropertiesTemplatePath,
                createInfo.GradleLibraryTemplatePath,
                createInfo.ProguardUserPath,
                createInfo.SettingsTemplatePath,
                createInfo.UnityProguardTemplatePath,
            };

            // Add Asset Pack information.
            if (arguments.GradleProjectCreateInfo.AssetPacks != null)
                throw new Exception("Asset Packs should be set only form build program, since we don't know core asset packs in advance");

            var assetPacks = new List<AndroidAssetPack>();

            if (AndroidConfig.CustomAssetPacks != null)
            {
                // A custom pack gets a generated build.gradle only if it has none of its own; its
                // build.gradle is listed as an input either way.
                foreach (var pack in AndroidConfig.CustomAssetPacks.Select(p => p.ToNPath()))
                {
                    assetPacks.Add(new AndroidAssetPack {
                        Name = pack.FileNameWithoutExtension,
                        CreateGradleFile = !pack.Exists("build.gradle"),
                        DeliveryType = AndroidAssetPackDeliveryType.OnDemand
                    });

                    inputFiles.Add(pack.Combine("build.gradle"));
                }
            }

            if (AndroidConfig.ApplicationSplitMode == AndroidApplicationSplitMode.AssetPack)
            {
                inputFiles.Add(AssetPackInformation);
                if (AssetPackDistribution != null)
                {
                    if (AssetPackDistribution.IsCoreAssetPackAvailable())
                    {
                        assetPacks.Add(new AndroidAssetPack
                        {
                            Name = AndroidProjectConstants.kUnityAssetPackCore,
                            CreateGradleFile = true,
                            DeliveryType = AssetPackDistribution.CoreAssetDeliveryType
                        });
                    }

                    if (AssetPackDistribution.IsStreamingAssetPackAvailable())
                    {
                        assetPacks.Add(new AndroidAssetPack
                        {
                            Name = AndroidProjectConstants.kUnityAssetPackStreamingAssets,
                            CreateGradleFile = true,
                            DeliveryType = AssetPackDistribution.StreamingAssetDeliveryType
                        });
                    }
                }
            }
            // An empty asset pack list is passed as null.
            arguments.GradleProjectCreateInfo.AssetPacks = assetPacks.Count > 0 ? assetPacks.ToArray() : null;

            var files = ActionGenerateProjectFiles.Setup(arguments, inputFiles: inputFiles.Where(f => f != null && !f.IsCurrentDir));
            foreach (var @file in files)
            {
                yield return @file;
            }
        }

        /// <summary>
        /// A configured user ProGuard file is copied into the library module root under its own
        /// file name.
        /// </summary>
        private IEnumerable<NPath> SetupProguardFiles()
        {
            var userProguard = AndroidConfig.GradleProjectCreateInfo.ProguardUserPath;
            if (!string.IsNullOrEmpty(userProguard))
                yield return FilesHelper.SetupCopyFile(Library.Combine(userProguard.ToNPath().FileName), userProguard.ToNPath());
        }

        private IEnumerable<NPath> SetupBuiltinJavaFiles()
        {
            foreach (var path in AndroidConfig.GradleProjectCreateInfo.BuiltinJavaSourcePaths)
            {
                // Built-in Java sources are copied from the player package's Source folder,
                // keeping their relative path under the library's java folder.
                yield return FilesHelper.SetupCopyFile(LibrarySrcMainJava.Combine(path), new NPath(PlayerBuildConfig.PlayerPackage).Combine("Source", path));
            }
        }

        /// <summary>
        /// Generates com/unity3d/JavaPluginPreloader.java, whose static initializer loads each
        /// configured class; a missing class or linkage error is logged rather than thrown. Entries
        /// are inserted as Java code, so a.b.C becomes loadJavaClass(a.b.C.class.getName()) and
        /// must be a compilable class name. An empty array writes no file, and a null one throws on
        /// Length.
        /// </summary>
        private IEnumerable<NPath> SetupJavaPreloadCode()
        {
            var preloadedJavaClasses = AndroidConfig.PreloadedJavaClasses;
            if (preloadedJavaClasses.Length == 0)
                yield break;

            //construct java file with these.
            var sb = new StringBuilder();
            sb.Append(
                @"package com.unity3d;
public class JavaPluginPreloader {
    static {
");
            foreach (var preload in preloadedJavaClasses)
                sb.AppendLine($"        loadJavaClass({preload}.class.getName());");

            sb.Append(@"
    }
    private static void loadJavaClass(String name) {
        try {
            Class.forName(name);
        }
        catch (ClassNotFoundException ex) {
            android.util.Log.e(""Unity"", ""Failed to load class"", ex);
        }
        catch (LinkageError err) {
            android.util.Log.e(""Unity"", ""Failed to load class"", err);
        }
    }
}
");

            var destFile = LibrarySrcMainJava.Combine("com/unity3d/JavaPluginPreloader.java");
            yield return TextFile.Setup(destFile, sb.ToString());
        }

        private IEnumerable<NPath> SetupJarFiles()
        {
            if (PlayerBuildConfig.InstallIntoBuildsFolder) yield break;
            // classes.jar from the variation is copied as unity-classes.jar unless the build
            // installs into the builds folder.
            yield return FilesHelper.SetupCopyFile(LibraryLibs.Combine("unity-classes.jar"), VariationDirectory.Combine("Classes", "classes.jar"));
        }

        private IEnumerable<NPath> SetupGradleWrapperFiles()
        {
            // The Gradle wrapper batch file and jar are copied from the configured templates only
            // for the Visual Studio build system.
            if (AndroidConfig.BuildSystem != AndroidBuildSystem.VisualStudio)
                yield break;

            string templatesDir = AndroidConfig.VisualStudioCreateInfo.GradleTemplates;
            yield return FilesHelper.SetupCopyFile(GradleProjectPath.Combine("gradlew.bat"), System.IO.Path.Combine(templatesDir, "gradlew.bat"));
            yield return FilesHelper.SetupCopyFile(GradleProjectPath.Combine("gradle", "wrapper", "gradle-wrapper.jar"), System.IO.Path.Combine(templatesDir, "gradle-wrapper.jar"));
        }

        #endregion

        #region Symbols

        /// <summary>
        /// Prebuilt engine symbols are looked up here under the corrected ABI folder.
        /// </summary>
        private NPath VariationSymbolsDirectory => VariationDirectory.Combine("Symbols");
        /// <summary>
        /// A built package gets a versioned symbols zip name, for example
        /// "Game-1.0-v7.symbols.zip". An exported project, which zips no symbols, gets "symbols.zip".
        /// </summary>
        private NPath SymbolsPath
        {
            get
            {
                var info = AndroidConfig.GradleProjectCreateInfo;
                var productNameWithoutExtension = DestinationPath.FileNameWithoutExtension;

                if (!PlayerBuildConfig.GenerateIdeProject)
                    return DestinationPath.Parent.Combine($"{productNameWithoutExtension}-{info.VersionName}-v{info.VersionCode}.symbols.zip");

                return DestinationPath.Parent.Combine("symbols.zip");
            }
        }

        /// <summary>
        /// Checks .sym.so and .dbg.so before .so because both also end in .so. libmain.sym.so gives
        /// libmain, whereas testing .so first would give libmain.sym. Any other ending throws.
        /// </summary>
        private string StripSymbolFileExtension(string file)
        {
            if (file.EndsWith(kSymSoExt))
                return file.Substring(0, file.Length - kSymSoExt.Length);

            if (file.EndsWith(kDbgSoExt))
                return file.Substring(0, file.Length - kDbgSoExt.Length);

            if (file.EndsWith(kSoExt))
                return file.Substring(0, file.Length - kSoExt.Length);

            throw new Exception($"Unexpected symbol file extension: {file}");
        }

        /// <summary>
        /// Tries suffixes in preference order and takes the first existing file: Enabled prefers
        /// .dbg.so and every other setting prefers .sym.so, both falling back to .so. When none
        /// exists, it warns with the tried list and returns null, which CollectSymbols skips.
        /// </summary>
        private NPath ResolveSymbol(AndroidCreateSymbols createSymbols, NPath filePathWithoutExtension)
        {
            string[] symbolFits;
            switch (createSymbols)
            {
                case AndroidCreateSymbols.Public:
                    symbolFits = new [] { ".sym.so", ".so" };
                    break;
                case AndroidCreateSymbols.Enabled:
                    symbolFits = new[] { ".dbg.so", ".sym.so", ".so" };
                    break;
                default:
                    symbolFits = new[] { ".sym.so", ".so" };
                    break;
            }

            NPath symbolFilePath = null;
            foreach (var postfix in symbolFits)
            {
                var fullPath = $"{filePathWithoutExtension}{postfix}".ToNPath();
                if (fullPath.Exists())
                {
                    symbolFilePath = fullPath;
                    break;
                }
            }

            if (symbolFilePath == null)
            {
                PlayerBuildProgramLibrary.PlayerBuildProgramBase.EmitWarning($"Failed to locate '{filePathWithoutExtension.FileName}.{{{string.Join(",", symbolFits)}}}' symbol in {filePathWithoutExtension.Parent}");
            }

            return symbolFilePath;
        }

        /// <summary>
        /// The destination inside the symbols folder is &lt;abi&gt;/&lt;base&gt;.so, whatever the
        /// source suffix, so (arm64-v8a, libmain.dbg.so) gives arm64-v8a/libmain.so.
        /// </summary>
        private NPath ResolveSymbolDestinationPath(string abi, NPath sourceFilePath)
        {
            return abi.ToNPath().Combine($"{StripSymbolFileExtension(sourceFilePath.FileName)}.so");
        }

        private NPath ResolveSymbolDestinationPath(AndroidTargetDeviceType deviceType, NPath sourceFilePath)
        {
            return ResolveSymbolDestinationPath(deviceType.ABI, sourceFilePath);
        }

        /// <summary>
        /// Pairs each symbol source with its destination under the symbols folder. For each device
        /// type, it adds libmain, Mono's library for Mono builds and libunity unless engine code is
        /// stripped, all read from the corrected ABI symbols folder. It also adds the IL2CPP
        /// symbols recorded at deployment and, when stripping, the relinked libunity symbols. User
        /// symbols from the config follow, resolved through packages.
        /// </summary>
        private IEnumerable<KeyValuePair<NPath, NPath>> CollectSymbols(AndroidCreateSymbols createSymbols)
        {
            var builtinSymbols = new List<string>
            {
                "libmain",
            };

            if (AndroidConfig.ScriptingImplementation == AndroidScriptingImplementation.Mono2x)
                builtinSymbols.Add(MonoLibName.Replace(".so", ""));

            if (!StripEngineCode)
                builtinSymbols.Add("libunity");

            foreach (var deviceType in DeviceTypes)
            {
                foreach (var symbolFileName in builtinSymbols)
                {
                    var abi = AndroidTargetDeviceType.GetCorrectDeviceType(deviceType, EnableArmv9SecurityFeatures).ABI;
                    var srcFilePath = ResolveSymbol(createSymbols, VariationSymbolsDirectory.Combine(abi, symbolFileName));
                    if (srcFilePath == null)
                        continue;

                    yield return new KeyValuePair<NPath, NPath>(
                        srcFilePath,
                        ResolveSymbolDestinationPath(deviceType, srcFilePath));
                }

                // Symbol resolving for IL2CPP code
                if (AndroidConfig.ScriptingImplementation == AndroidScriptingImplementation.IL2CPP)
                {
                    if (m_Il2CppSymbols.TryGetValue(deviceType.TargetArchitecture, out var il2CppSymbols))
                    {
                        // Enabled keeps the .dbg.so files; any other setting keeps the .sym.so
                        // files.
                        var filteredIl2CppSymbols = createSymbols switch
                        {
                            AndroidCreateSymbols.Enabled => il2CppSymbols.Where(s => s.ToString().EndsWith(kDbgSoExt)).ToArray(),
                            _ => il2CppSymbols.Where(s => s.ToString().EndsWith(kSymSoExt)).ToArray()
                        };

                        foreach (var il2CppSymbol in filteredIl2CppSymbols)
                        {
                            yield return new KeyValuePair<NPath, NPath>(
                                il2CppSymbol,
                                ResolveSymbolDestinationPath(deviceType, il2CppSymbol));
                        }
                    }
                }

                // libunity stripped engine symbol
                if (StripEngineCode)
                {
                    // Uses the artifacts that SetupStrip writes under the device type's own ABI,
                    // so these files exist only after the relink runs.
                    var symbolExt = createSymbols == AndroidCreateSymbols.Enabled ? kDbgSoExt : kSymSoExt;
                    // Always use stripped engine destination source
                    var srcFilePath = SharedLibraryArtifacts.Combine(deviceType.ABI,"libunity" + symbolExt);

                    yield return new KeyValuePair<NPath, NPath>(
                        srcFilePath,
                        ResolveSymbolDestinationPath(deviceType, srcFilePath));
                }
            }

            foreach (var s in AndroidConfig.UserSymbols)
            {
                yield return new KeyValuePair<NPath, NPath>(
                    Packages.Resolve(s.AssetPath),
                    ResolveSymbolDestinationPath(s.ABI, s.AssetPath));
            }
        }

        /// <summary>
        /// Crash reporting forces symbols even when CreateSymbols is Disabled.
        /// </summary>
        private bool IfCreateSymbols()
        {
            if (PlayerBuildConfig.Services.EnableCrashReporting) return true;
            if (AndroidConfig.CreateSymbols == AndroidCreateSymbols.Disabled) return false;
            return true;
        }

        /// <summary>
        /// A symbols zip is made only for a built package with symbols enabled; installing into the
        /// builds folder and IDE export both skip it.
        /// </summary>
        private bool IfCreateSymbolsZip()
        {
            if (PlayerBuildConfig.InstallIntoBuildsFolder) return false;
            if (AndroidConfig.CreateSymbols == AndroidCreateSymbols.Disabled) return false;
            if (PlayerBuildConfig.GenerateIdeProject)
                return false;

            return true;
        }

        /// <summary>
        /// Copy actions into the library symbols folder are declared for every collected symbol.
        /// They are returned and attached to the player files alias only when IfCreateSymbols is
        /// true, and they are zipped to SymbolsPath when IfCreateSymbolsZip is true.
        /// </summary>
        private IEnumerable<NPath> SetupSymbols()
        {
            var inputFiles = new List<NPath>();
            var collectedSymbols = CollectSymbols(AndroidConfig.CreateSymbols).ToArray();
            foreach (var builtinSymbol in collectedSymbols)
                inputFiles.Add(CopyTool.Instance().Setup(LibrarySymbols.Combine(builtinSymbol.Value), builtinSymbol.Key));

            if (IfCreateSymbols())
            {
                foreach (var symbol in inputFiles)
                {
                    Backend.Current.AddAliasDependency(AndroidProjectGradle.SourceBuildPlayerFilesAlias, symbol);
                    yield return symbol;
                }
            }

            if (IfCreateSymbolsZip())
                yield return SevenZip.Setup(this, LibrarySymbols, SevenZip.CompressionFormat.Zip, SymbolsPath, inputFiles);
        }

        #endregion
    }
}
