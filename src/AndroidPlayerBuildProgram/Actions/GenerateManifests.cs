/*
 * Builds the launcher and library AndroidManifest.xml files of a Gradle project from their
 * templates, as a deferred build action. Setup packs the player, Android and manifest settings
 * into an Arguments object and registers Run with the build backend. It names the templates and
 * the feature checklist as inputs, and the two manifests plus two diagnostics text files as
 * outputs. When the action runs, the constructor parses both templates, registers them with the
 * Gradle project's manifest manager, patches the launcher manifest and then the library manifest,
 * and writes the XML and the diagnostics. Most edits are gated by a ManifestDiagnostics call whose
 * boolean result decides the change and whose texts are passed to the diagnostics output;
 * script-usage checks go through one FeatureValidator built from UsedFeatures and the checklist.
 */
using AndroidPlayerBuildProgram.Data;
using Bee.Core;
using Bee.Tools;
using NiceIO;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Unity.Android.Gradle;
using Unity.Android.GradleProject;
using Unity.Android.GradleProject.Manifest;
using Unity.Android.Types;
using static Unity.Android.Gradle.AndroidManifestUtils;

namespace AndroidPlayerBuildProgram.Actions
{
    /// <summary>
    /// All work happens inside the private constructor, so an instance exists only for the length
    /// of one Run call; the properties below are set there and read by the patch helpers.
    /// </summary>
    class GenerateManifests
    {
        /// <summary>
        /// Carries everything the action needs from Setup to Run; paths are kept as strings and
        /// turned back into NPath where they are used.
        /// </summary>
        public class Arguments
        {
            /// <summary>
            /// Source of nearly every manifest decision: template paths, output paths, SDK level,
            /// orientation, window sizes, graphics and texture settings.
            /// </summary>
            public AndroidManifestConfiguration Configuration;
            /// <summary>
            /// Only the analytics, performance-reporting and crash-reporting flags are read, and
            /// only to decide the INTERNET permission in GetNetworkSettings.
            /// </summary>
            public Services Services;
            /// <summary>
            /// Root folder of the Gradle project; the relative manifest paths from Configuration
            /// are combined with it to get the files that are written.
            /// </summary>
            public string ProjectPath;
            /// <summary>
            /// Paths handed to FeatureValidator together with UsedFeatures; they decide which
            /// script features count as used by EvalFeatureUsage and the string entries in
            /// Settings.
            /// </summary>
            public string[] FeatureChecklist;
            public bool Development;
            /// <summary>
            /// True when Setup saw an OBB split mode; SetPermissionAttributes then adds the
            /// read-external-storage permission.
            /// </summary>
            public bool UsingObb;
            /// <summary>
            /// Round-icon availability and support flags, read only while patching the launcher
            /// manifest.
            /// </summary>
            public AndroidGradleResourcesInformation GradleResourcesInformation;
            /// <summary>
            /// Text destination of the launcher diagnostics; the library diagnostics go to the next
            /// field, so the two reports never mix.
            /// </summary>
            public string LauncherManifestDiagnosticsPath;
            public string LibraryManifestDiagnosticsPath;
        }

        /// <summary>
        /// Feature names that may appear in script usage; each string is wrapped in a Feature and
        /// given to FeatureValidator. Type names such as UnityEngine.WebCamTexture and Type::member
        /// names such as UnityEngine.Input::get_touches both occur, matching the names passed to
        /// EvalFeatureUsage and to the string entries of Settings below.
        /// </summary>
        internal static IEnumerable<Feature> UsedFeatures = new[]
        {
            "UnityEngine.Networking.NetworkDiscovery",
            "UnityEngine.WebCamTexture",
            "UnityEngine.Microphone",
            "UnityEngine.Networking",
            "System.Net.Sockets",
            "UnityEngine.Network",
            "UnityEngine.RPC",
            "UnityEngine.WWW",
            "UnityEngine.Ping",
            "UnityEngine.Networking.UnityWebRequest",
            "UnityEngine.Input::set_multiTouchEnabled",
            "UnityEngine.Handheld::Vibrate",
            "UnityEngine.Application::get_internetReachability",
            "UnityEngine.Input::get_location",
            "UnityEngine.Input::get_acceleration",
            "UnityEngine.Input::GetAccelerationEvent",
            "UnityEngine.Input::get_accelerationEvents",
            "UnityEngine.Input::get_accelerationEventCount",
            "UnityEngine.Input::get_touches",
            "UnityEngine.Input::GetTouch",
            "UnityEngine.Input::get_touchCount",
            "UnityEngine.Input::get_multiTouchEnabled",
            "UnityEngine.Networking.NetworkTransport::SetMulticastLock",
            "UnityEngine.Android.DiagnosticsReporting::CallReportFullyDrawn"
        }.Select(f => new Feature(f));

        // App settings
        readonly string kMaxAspect = "android.max_aspect";
        /// <summary>
        /// Meta-data keys; the ARCore and skip-permissions-dialog keys are both set to true
        /// together when ARCore is enabled.
        /// </summary>
        readonly string kARCoreEnable = "unity.arcore-enable";
        /// <summary>
        /// Added with value true only when the script does not use CallReportFullyDrawn itself.
        /// </summary>
        readonly string kAutoReportFullyDrawn = "unity.auto-report-fully-drawn";
        readonly string kSkipPermissionsDialog = "unityplayer.SkipPermissionsDialog";

        // App resource
        const string kTranslucentTheme = "@style/UnityThemeSelector.Translucent";
        /// <summary>
        /// Resource names referenced by the launcher manifest; they are written as attribute
        /// values, not checked for existence here.
        /// </summary>
        readonly string kResourceAppBanner = "@drawable/app_banner";
        readonly string kResourceAppIconRound = "@mipmap/app_icon_round";

        // Uses feature
        readonly string kHardwareGamepad = "android.hardware.gamepad";
        /// <summary>
        /// uses-feature names; the flag passed with them to AddUsesFeature varies per feature, and
        /// most sensor features are added with false.
        /// </summary>
        readonly string kHardwareCamera = "android.hardware.camera";
        readonly string kHardwareCameraAutoFocus = "android.hardware.camera.autofocus";
        readonly string kHardwareCameraFront = "android.hardware.camera.front";
        readonly string kHardwareLocation = "android.hardware.location";
        readonly string kHardwareLocationGps = "android.hardware.location.gps";
        readonly string kHardwareOpenGLESAep = "android.hardware.opengles.aep";
        /// <summary>
        /// Added when Vulkan is among the graphics devices, with the flag true only if Vulkan is
        /// the single device.
        /// </summary>
        readonly string kHardwareVulkanVersion = "android.hardware.vulkan.version";
        readonly string kHardwareAccelerometer = "android.hardware.sensor.accelerometer";
        readonly string kHardwareTouchscreen = "android.hardware.touchscreen";
        readonly string kHardwareMultitouch = "android.hardware.touchscreen.multitouch";
        readonly string kHardwareMultitouchDistinct = "android.hardware.touchscreen.multitouch.distinct";
        readonly string kHardwareMicrophone = "android.hardware.microphone";
        /// <summary>
        /// Added with false when Chrome OS input emulation is disabled.
        /// </summary>
        readonly string kHardwareTypePC = "android.hardware.type.pc";
        readonly string kSoftwareHomeScreen = "android.software.home_screen";
        readonly string kOrgChromiumArc = "org.chromium.arc";

        // Uses permission
        readonly string kPermissionInternet = "android.permission.INTERNET";
        /// <summary>
        /// uses-permission names, all added from PatchLibraryManifest or SetPermissionAttributes,
        /// so they end up only in the library manifest.
        /// </summary>
        readonly string kPermissionChangeWifiMulticastState = "android.permission.CHANGE_WIFI_MULTICAST_STATE";
        readonly string kPermissionVibrate = "android.permission.VIBRATE";
        readonly string kPermissionAccessNetworkState = "android.permission.ACCESS_NETWORK_STATE";
        readonly string kPermissionAccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
        readonly string kPermissionAccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        readonly string kPermissionCamera = "android.permission.CAMERA";
        readonly string kPermissionRecordAudio = "android.permission.RECORD_AUDIO";
        readonly string kPermissionModifyAudioSettings = "android.permission.MODIFY_AUDIO_SETTINGS";
        readonly string kPermissionBluetooth = "android.permission.BLUETOOTH";
        readonly string kPermissionReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
        readonly string kPermissionWriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";

        /// <summary>
        /// Shared by the launcher banner check and the library isGame check so both diagnostics
        /// entries carry the same wording.
        /// </summary>
        public readonly string kMessageTVCompatability = "Android TV Compatability was enabled";
        Arguments RawArguments { get; }
        NPath GradleProjectPath { get; }
        AndroidManifestConfiguration AndroidManifestConfig { get; }

        Services Services { get; }

        /// <summary>
        /// Built once per run and shared by the launcher and library ManifestDiagnostics instances,
        /// so both answer feature questions from the same checklist.
        /// </summary>
        FeatureValidator Features { get; }

        /// <summary>
        /// The context parameter is not used; creating the object performs the whole generation,
        /// reading and writing files synchronously.
        /// </summary>
        public static void Run(CSharpActionContext context, Arguments arguments)
        {
            new GenerateManifests(arguments);
        }

        GenerateManifests(Arguments arguments)
        {
            // Properties are filled before any diagnostics or patch call, since every patch helper
            // reads them.
            RawArguments = arguments;
            GradleProjectPath = arguments.ProjectPath;
            Features = new FeatureValidator(UsedFeatures, arguments.FeatureChecklist.ToNPaths());
            AndroidManifestConfig = arguments.Configuration;
            Services = arguments.Services;

            // Each manifest gets its own diagnostics object so that each report lists only the
            // decisions for its manifest; both start with the template path used.
            ManifestDiagnostics diagnostics = new ManifestDiagnostics(Features);
            diagnostics.AddCustomEntry("Using template '" + AndroidManifestConfig.LauncherManifestTemplatePath + "'\n");

            ManifestDiagnostics libDiagnostics = new ManifestDiagnostics(Features);
            libDiagnostics.AddCustomEntry("Using template '" + AndroidManifestConfig.LibraryManifestTemplatePath + "'\n");

            // Templates are read from the configured template paths, while the outputs go to the
            // configured manifest paths under the project folder, so the templates are never
            // overwritten unless those paths coincide.
            var launcherManifestXML = new NPath(AndroidManifestConfig.LauncherManifestTemplatePath).ReadAllText();
            var launcherManifest = AndroidManifestUtils.Parse(launcherManifestXML);

            var libraryManifestXML = new NPath(AndroidManifestConfig.LibraryManifestTemplatePath).ReadAllText();
            var libraryManifest = AndroidManifestUtils.Parse(libraryManifestXML);

            // The same parsed manifest objects are wrapped here and patched further down; the
            // wrappers are registered with the project-wide manifest manager before any patching.
            var launcherAndroidManifestFile = new AndroidProjectFile<AndroidManifestFile>(AndroidManifestConfig.LauncherManifestPath, launcherManifest);
            var libraryAndroidManifestFile = new AndroidProjectFile<AndroidManifestFile>(AndroidManifestConfig.LibraryManifestPath, libraryManifest);

            // GradleProject.GetInstance returns a shared instance, so these two manifests become
            // visible to other code that reads its ManifestManager.
            var manifestManager = Unity.Android.GradleProject.GradleProject.GetInstance().ManifestManager;
            manifestManager.AddManifest(launcherAndroidManifestFile);
            manifestManager.AddManifest(libraryAndroidManifestFile);

            // Launcher first, then library; the two patches touch different manifest objects and
            // read only configuration, so they do not depend on each other's result.
            PatchLauncherManifest(launcherManifest.Manifest, diagnostics);
            PatchLibraryManifest(libraryManifest.Manifest, libDiagnostics);

            var launcherDestPath = GradleProjectPath.Combine(AndroidManifestConfig.LauncherManifestPath);
            var libraryDestPath = GradleProjectPath.Combine(AndroidManifestConfig.LibraryManifestPath);
            // The patched objects are serialized back to XML; anything the patches did not touch
            // keeps its template form.
            launcherDestPath.WriteAllText(AndroidManifestUtils.GetXmlString(launcherManifest));
            libraryDestPath.WriteAllText(AndroidManifestUtils.GetXmlString(libraryManifest));

            // Diagnostics are written after the manifests, so a failure while writing a manifest
            // leaves no new diagnostics files.
            new NPath(arguments.LauncherManifestDiagnosticsPath).WriteAllText(diagnostics.ToString());
            new NPath(arguments.LibraryManifestDiagnosticsPath).WriteAllText(libDiagnostics.ToString());
        }

        private void InjectPackageName(Unity.Android.GradleProject.Manifest.Manifest manifest, string packageName)
        {
            // Overwrites whatever package the template declared.
            manifest.Attributes.Package.Set(packageName);
        }

        /// <summary>
        /// The launcher manifest receives the configured application package, the install location,
        /// the TV banner and the round icon; the library manifest gets everything else.
        /// </summary>
        void PatchLauncherManifest(Unity.Android.GradleProject.Manifest.Manifest manifest, ManifestDiagnostics diagnostics)
        {
            InjectPackageName(manifest, AndroidManifestConfig.PackageName);
            // Automatic maps to auto, PreferExternal to preferExternal, ForceInternal to
            // internalOnly; the attribute is set only if Enum.TryParse accepts that text,
            // otherwise the template value stays.
            var preferredInstallLocation = PreferredInstallLocationAsString();

            if (Enum.TryParse(preferredInstallLocation, out InstallLocation location))
                manifest.Attributes.InstallLocation.Set(location);

            // TV banner
            if (diagnostics

                .Eval(
                new ManifestDiagnostics.Settings
                {
                    { AndroidManifestConfig.TVCompatibility, kMessageTVCompatability },
                    { AndroidManifestConfig.BannerEnabled, "Android Banner was enabled" }
                },
                $"{kResourceAppBanner} resource was set",
                ManifestDiagnostics.Operator.And))
            {
                // Reached only with the And operator when both TV compatibility and the banner
                // flag are true; with one of them false no banner attribute is written.
                manifest.Application.Attributes.Banner.Set(kResourceAppBanner);
            }

            // Default rounded launcher icon
            var gri = RawArguments.GradleResourcesInformation;
            if (diagnostics
                .Eval(
                new ManifestDiagnostics.Settings
                {
                    { gri.RoundIconsAvailable, "Round Icons were set" },
                    { gri.RoundIconsSupported, "Round Icons are supported" }
                },
                $"{kResourceAppIconRound} resource was set",
                ManifestDiagnostics.Operator.And))
            {
                // Both flags must hold: round icons present and supported by the target API level.
                manifest.Application.Attributes.RoundIcon.Set(kResourceAppIconRound);
            }

            // Covers the case the And check above rejects for lack of support alone, so the user
            // learns why the icon is missing.
            if (gri.RoundIconsAvailable && !gri.RoundIconsSupported)
                PlayerBuildProgramBase.EmitWarning("Round icons are set but will not be included in the APK because they are not supported by the currently set Target API Level.\n" +
                                                   " Round icons require API Level 25.");
        }

        /// <summary>
        /// Carries the Unity player's own settings: graphics API, activity attributes, features,
        /// permissions and Unity meta-data. The package is fixed to com.unity3d.player regardless
        /// of the application package.
        /// </summary>
        void PatchLibraryManifest(Unity.Android.GradleProject.Manifest.Manifest manifest, ManifestDiagnostics diagnostics)
        {
            InjectPackageName(manifest, "com.unity3d.player");
            // Graphics entries come first and are independent of the activity search below.
            UpdateGraphicsAPIEntries(manifest, diagnostics);
            // An activity counts as a Unity activity if it has meta-data named
            // unityplayer.UnityActivity whose value EqualsTrue accepts, or meta-data named
            // com.unity3d.player.UnityPlayerActivity with any value. Only these activities receive
            // the per-activity attributes in the loop below.
            var unityActivities = manifest.Application.ActivityList
                .Where(a => a.MetaDataList.Any(md => (md.Attributes.Name.Equals("unityplayer.UnityActivity") && md.Attributes.Value.EqualsTrue()) || (md.Attributes.Name.Equals("com.unity3d.player.UnityPlayerActivity"))))
                .ToList();

            // With no match the loop is skipped, so orientation, launch mode, config changes and
            // window settings are not written, while the application-level edits further down
            // still apply.
            if (unityActivities.Count == 0)
                PlayerBuildProgramLibrary.PlayerBuildProgramBase.EmitWarning("Unable to find Unity activity in manifest. Some attributes may not be set properly and need to be set manually.");

            // An empty string means no max aspect ratio; see GetMaxAspectRatio for which mode and
            // SDK level produce a value.
            var maxAspect = GetMaxAspectRatio(AndroidManifestConfig.TargetSDKVersion);

            var hasMaxAspect = !string.IsNullOrEmpty(maxAspect);

            // As a starting point, we filter out all config changes that bring more harm than good
            // We dynamically add new config changes through the the condition below
            var configChanges = AndroidConfigChanges.ToList();
            // Strictly greater than 23, so density is added for target SDK 24 and up only.
            if (AndroidManifestConfig.TargetSDKVersion > API.M__23)
                configChanges.Add("density");

            // Computed once and applied to every Unity activity; GetChromeOSOrientationAttr
            // reduces it to portrait or landscape.
            var orientationAttr = GetOrientationAttr();
            // For each Unity activity in the template...
            foreach (var activity in unityActivities)
            {
                // Orientation is dependent on UIOrientation
                activity.Attributes.ScreenOrientation.Set(Enum.Parse<ScreenOrientation>(orientationAttr, true));

#pragma warning disable CS0612 // Type or member is obsolete
                // Every Unity activity is forced to singleTask, whatever the template declares.
                activity.Attributes.LaunchMode.Set(LaunchMode.SingleTask);
#pragma warning restore CS0612 // Type or member is obsolete
                // Inject max aspect ratio from Player Setting value from API level 26
                if (hasMaxAspect && AndroidManifestConfig.TargetSDKVersion >= API.O__26)
                    // Substituting rather than modifying: <activity android:maxAspectRatio="2.1" ... />
                    activity.Attributes.MaxAspectRatio.Set(float.Parse(maxAspect, CultureInfo.InvariantCulture));

                // Each config-change name is parsed case-insensitively; a name that is not a
                // ConfigChanges member makes Enum.Parse throw and stops the whole action.
                var configChangesByAttribute = configChanges
                    .Select(cc => Enum.Parse<ConfigChanges>(cc, true))
                    .ToArray();

                // Replaces the template's configChanges with exactly this list.
                activity.Attributes.ConfigChanges.Set(configChangesByAttribute);

                // Set Chromebook resizability metadata
                // On Chromebook, set recommended landscape or portrait window size to fit into target display aspect ratio
                if (AndroidManifestConfig.TargetSDKVersion >= API.R__30 && AndroidManifestConfig.ResizableWindow)
                    SetChromeOSInitialLaunchSize(
                        manifest,
                        AndroidManifestConfig.FullScreenMode,
                        GetChromeOSOrientationAttr(orientationAttr));

                // Windowed mode on SDK 24 and up fixes default and minimum window sizes on the
                // activity; other full-screen modes leave size attributes untouched.
                if (AndroidManifestConfig.TargetSDKVersion >= API.N__24 && AndroidManifestConfig.FullScreenMode == AndroidFullScreenMode.Windowed)
                {
                    SetFixedWindowSize(
                        activity,
                        AndroidManifestConfig.DefaultWindowWidth,
                        AndroidManifestConfig.DefaultWindowHeight,
                        AndroidManifestConfig.MinimumWindowWidth,
                        AndroidManifestConfig.MinimumWindowHeight);
                }

                // Below SDK 24 resizeableActivity is left as in the template.
                if (AndroidManifestConfig.TargetSDKVersion >= API.N__24)
                    activity.Attributes.ResizeableActivity.Set(AndroidManifestConfig.ResizableWindow);

                // Translucent theme is applied both to each Unity activity here and to the
                // application further down when framebuffer alpha is preserved.
                if (AndroidManifestConfig.PreserveFramebufferAlpha)
                    activity.Attributes.Theme.Set(kTranslucentTheme);
                
                // Hardware acceleration is switched off for every Unity activity unconditionally.
                activity.Attributes.HardwareAccelerated.Set(false);

                // From SDK 31 activities with intent filters must declare exported, so it is set
                // to true on each Unity activity.
                if (AndroidManifestConfig.TargetSDKVersion >= API.S__31)
                    activity.Attributes.Exported.Set(true);
            }

            // Set for target SDK 23 and above; lower targets keep the template value.
            if (AndroidManifestConfig.TargetSDKVersion >= API.M__23)
                manifest.Application.Attributes.ExtractNativeLibs.Set(true);

            // isGame is only written when TV compatibility is on; its value then comes from the
            // IsGame setting and may be false.
            if (diagnostics.EvalSettingsValue(AndroidManifestConfig.TVCompatibility, kMessageTVCompatability, "isGame application flag was added"))
            {
                manifest.Application.Attributes.IsGame.Set(AndroidManifestConfig.IsGame);
            }

            // BOQ Android TV
            // Find if we already have a LAUNCHER_LEANBACK in the manifest

            if (AndroidManifestConfig.TVCompatibility && !manifest.Application.ActivityList.Any(
                    a => // Find if an activity has...
                        a.IntentFilterList.Any( // Any intent filter
                            i => i.CategoryList.Any(c => c.Attributes.Name.Equals("android.intent.category.LEANBACK_LAUNCHER")) // Already has the LEANBACK_LAUNCHER intent filter
                        )
                    )
                    && !AndroidManifestUtils.AddLeanbackLauncherActivity(manifest))
            {
                // Reached only when TV compatibility is on, no activity already has the
                // LEANBACK_LAUNCHER category, and AddLeanbackLauncherActivity returned false;
                // thanks to short-circuiting the add is attempted only when no leanback activity
                // exists.
                PlayerBuildProgramLibrary.PlayerBuildProgramBase.EmitWarning("No activity with LEANBACK_LAUNCHER or LAUNCHER categories found.\n" +
                                                                             "The build may not be compatible with Android TV. Specify an activity with LEANBACK_LAUNCHER or LAUNCHER category in the manifest, or disable Android TV compatibility in Player Settings.");
            }
            // EOQ Android TV

            if (diagnostics.EvalSettingsValue(AndroidManifestConfig.TextureSupport != AndroidTextureSupport.Generic, "TextureSupport was not set to generic", "supports-gl-texture elements added"))
                CreateSupportsTextureElem(manifest, AndroidManifestConfig.TextureSupport);

            // Setting the gamepad support level adds a features
            if (diagnostics.EvalSettingsValue(AndroidManifestConfig.GamepadSupportLevel == AndroidGamepadSupportLevel.SupportsStandardButtonsAndAxes, $"GamepadSupportLevel was set to {AndroidManifestConfig.GamepadSupportLevel}", $"{kHardwareGamepad} was added"))
                manifest.AddUsesFeature(kHardwareGamepad, false);
            // The two gamepad checks are exclusive, so at most one gamepad feature is added: flag
            // false for the supports level, true for the requires level.
            if (diagnostics.EvalSettingsValue(AndroidManifestConfig.GamepadSupportLevel == AndroidGamepadSupportLevel.RequiresStandardButtonsAndAxes, $"GamepadSupportLevel was set to {AndroidManifestConfig.GamepadSupportLevel}", $"{kHardwareGamepad} was added"))
                manifest.AddUsesFeature(kHardwareGamepad, true);
            // Disabling chrome os emulation adds this
            if (diagnostics.EvalSettingsValue(!AndroidManifestConfig.ChromeOSInputEmulation, "Chrome OS Input Emulation was disabled", $"Setting {kHardwareTypePC} to false"))
            {
                manifest.AddUsesFeature(kHardwareTypePC, false);
            }
            // BOQ TV
            if (diagnostics.EvalSettingsValue(AndroidManifestConfig.TargetDevices == AndroidTargetDevices.AndroidTV, $"Target Devices was set to {AndroidManifestConfig.TargetDevices}", $"{kSoftwareHomeScreen} was added"))
                manifest.AddUsesFeature(kSoftwareHomeScreen, true);
            // TV and ChromeBook are exclusive target values, so at most one of the home-screen and
            // ARC features is added.
            if (diagnostics.EvalSettingsValue(AndroidManifestConfig.TargetDevices == AndroidTargetDevices.ChromeBook, $"Target Devices was set to {AndroidManifestConfig.TargetDevices}", $"{kOrgChromiumArc} was added"))
                manifest.AddUsesFeature(kOrgChromiumArc, true);
            // EOQ TV

            if (diagnostics.EvalSettingsValue(AndroidManifestConfig.PreserveFramebufferAlpha, "PreserveFramebufferAlpha was enabled", $"Setting theme to {kTranslucentTheme}"))
                manifest.Application.Attributes.Theme.Set(kTranslucentTheme);

            if (diagnostics.EvalSettingsValue(
                    AndroidManifestConfig.ARCoreEnabled,
                    "AR Core was enabled",
                    $"{kPermissionCamera}, {kARCoreEnable} = true, {kSkipPermissionsDialog} = true were set"))
            {
                // ARCore needs the camera, so the camera permission is added here even if
                // WebCamTexture is not used.
                manifest.AddUsesPermission(kPermissionCamera);
                manifest.Application.AddMetaDataValue(kARCoreEnable, "true");
                manifest.Application.AddMetaDataValue(kSkipPermissionsDialog, "true");
            }

            // The splash scale enum is stored as its integer value, for example a member with
            // value 1 is written as "1".
            manifest.Application.AddMetaDataValue("unity.splash-mode", ((int)AndroidManifestConfig.SplashScreenScale).ToString());
            // Splash is enabled when VR is off; bool.ToString writes "True" or "False", the same
            // casing as the explicit strings below.
            manifest.Application.AddMetaDataValue("unity.splash-enable", (!AndroidManifestConfig.VREnabled).ToString());
            manifest.Application.AddMetaDataValue("unity.launch-fullscreen", AndroidManifestConfig.StartInFullscreen ? "True" : "False");
            manifest.Application.AddMetaDataValue("unity.allow-resizable-window", AndroidManifestConfig.ResizableWindow ? "True" : "False");

            // Inject max aspect ratio from Player Setting value

            if (diagnostics.EvalSettingsValue(hasMaxAspect, "Max Aspect Ratio was set", $"{kMaxAspect} was added"))
                manifest.Application.AddMetaDataValue(kMaxAspect, maxAspect);

            // A template pointing at the drawable app icon is redirected to the mipmap resource;
            // any other icon value is kept.
            var icon = manifest.Application.Attributes.Icon.Get();
            if (icon == "@drawable/app_icon")
            {
                manifest.Application.Attributes.Icon.Set("@mipmap/app_icon");
            }

            // Only when rendering outside the safe area is requested; otherwise notch support is
            // left as in the template.
            if (AndroidManifestConfig.RenderOutsideSafeArea)
                EnableNotchSupport(manifest);

            // Permissions and the remaining hardware features are decided last, all in the library
            // manifest.
            SetPermissionAttributes(manifest, diagnostics);

            // The negation means auto-reporting is turned on only when the script does not call
            // CallReportFullyDrawn itself, so the two reports do not both happen.
            if (!diagnostics.EvalFeatureUsage("UnityEngine.Android.DiagnosticsReporting::CallReportFullyDrawn", $"{kAutoReportFullyDrawn} = true was set"))
            {
                manifest.Application.AddMetaDataValue(kAutoReportFullyDrawn, "true");
            }
        }

        /// <summary>
        /// Writes the required GLES version, and possibly the AEP and Vulkan features, based on the
        /// configured graphics device list.
        /// </summary>
        void UpdateGraphicsAPIEntries(Unity.Android.GradleProject.Manifest.Manifest manifest, ManifestDiagnostics diagnostics)
        {
            var graphicsDevices = AndroidManifestConfig.GraphicsDevices;
            var requiredGLESVersion = GetRequiredGLESVersion(graphicsDevices);
            
            // Inject gl es version
            AddGLESVersion(manifest, requiredGLESVersion);

            // Inject openglesAPE
            if (diagnostics.EvalSettingsValue(requiredGLESVersion == OPENGL_ES_VERSION._3_1 && AndroidManifestConfig.OpenGLRequireES31AEP, $"GLES version is set to {requiredGLESVersion} and PlayerSettings.openGLRequireES31AEP was true", $"{kHardwareOpenGLESAep} was added"))
                manifest.AddUsesFeature(kHardwareOpenGLESAep, true);

            // Inject vulkan capability
            if (diagnostics.EvalSettingsValue(graphicsDevices.Contains(AndroidGraphicsDeviceType.Vulkan), "One of the graphics devices was Vulkan", $"{kHardwareVulkanVersion} was added"))
            {
                // Vulkan becomes required only when it is the single graphics device; with a GLES
                // fallback also listed it is added with false.
                manifest.AddUsesFeature(kHardwareVulkanVersion, graphicsDevices.Length == 1);
            }
        }

        /// <summary>
        /// Starts at 2.0 and only ES3 raises it; ES2 in the list forces it back to 2.0 because that
        /// check comes second. Example: [Vulkan, OpenGLES3] with RequireES32 gives 3.2; [OpenGLES3,
        /// OpenGLES2] gives 2.0 whatever the require flags; [Vulkan] alone gives 2.0.
        /// </summary>
        string GetRequiredGLESVersion(AndroidGraphicsDeviceType[] devices)
        {
            string openGLESVersion = OPENGL_ES_VERSION._2_0;
            if (devices.Contains(AndroidGraphicsDeviceType.OpenGLES3))
                openGLESVersion = OPENGL_ES_VERSION._3_0;

            if (devices.Contains(AndroidGraphicsDeviceType.OpenGLES2))
                openGLESVersion = OPENGL_ES_VERSION._2_0;

            // The require flags only matter once ES3 was chosen; ES32 wins over ES31, and the AEP
            // flag alone also selects 3.1.
            if (openGLESVersion == OPENGL_ES_VERSION._3_0)
            {
                if (AndroidManifestConfig.OpenGLRequireES32)
                    openGLESVersion = OPENGL_ES_VERSION._3_2;
                else if (AndroidManifestConfig.OpenGLRequireES31 || AndroidManifestConfig.OpenGLRequireES31AEP)
                    openGLESVersion = OPENGL_ES_VERSION._3_1;
            }

            return openGLESVersion;
        }

        /// <summary>
        /// Called only when texture support is not Generic. Each case adds one or more
        /// supports-gl-texture entries naming GL compression extensions; ETC1 and DontInclude share
        /// the ETC1 entry, DXT1 adds three S3TC-family entries, and ETC2 adds nothing.
        /// </summary>
        void CreateSupportsTextureElem(Unity.Android.GradleProject.Manifest.Manifest manifest, AndroidTextureSupport textureSupport)
        {
            switch (textureSupport)
            {
                case AndroidTextureSupport.ETC1:
                case AndroidTextureSupport.DontInclude:
                    AddSupportsGLTexture(manifest, "GL_OES_compressed_ETC1_RGB8_texture");
                    break;
                case AndroidTextureSupport.DXT1:
                    AddSupportsGLTexture(manifest, "GL_EXT_texture_compression_dxt1");
                    AddSupportsGLTexture(manifest, "GL_EXT_texture_compression_dxt5");
                    AddSupportsGLTexture(manifest, "GL_EXT_texture_compression_s3tc");

                    break;
                case AndroidTextureSupport.PVRTC:
                    AddSupportsGLTexture(manifest, "GL_IMG_texture_compression_pvrtc");
                    break;
                case AndroidTextureSupport.ASTC:
                    AddSupportsGLTexture(manifest, "GL_KHR_texture_compression_astc_ldr");
                    break;
                case AndroidTextureSupport.ETC2:
                    break;
                // Unknown values only warn, so the build goes on without texture filtering
                // entries.
                default:
                    PlayerBuildProgramLibrary.PlayerBuildProgramBase.EmitWarning("SubTarget not recognized : " + textureSupport);
                    break;
            }
        }

        /// <summary>
        /// The strings match the manifest's installLocation values; any value not listed falls back
        /// to preferExternal.
        /// </summary>
        string PreferredInstallLocationAsString()
        {
            switch (AndroidManifestConfig.PreferredInstallLocation)
            {
                case AndroidPreferredInstallLocation.Automatic:
                    return "auto";

                case AndroidPreferredInstallLocation.PreferExternal:
                    return "preferExternal";

                case AndroidPreferredInstallLocation.ForceInternal:
                    return "internalOnly";
            }
            return "preferExternal";
        }

        /// <summary>
        /// Mode 2 returns the configured ratio, for example 2.4 gives "2.4" using invariant culture
        /// so the float.Parse later reads it back. Below SDK 26 mode 1 gives "2.1"; from SDK 26
        /// mode 0 gives "1.86". Any other combination returns empty, which the caller treats as no
        /// max aspect.
        /// </summary>
        string GetMaxAspectRatio(int targetSdkVersion)
        {
            if (AndroidManifestConfig.SupportedAspectRatioMode == 2)
                return AndroidManifestConfig.MaxAspectRatio.ToString(CultureInfo.InvariantCulture);

            if (targetSdkVersion < API.O__26)
            {
                if (AndroidManifestConfig.SupportedAspectRatioMode == 1)
                    return "2.1";
            }
            else
            {
                if (AndroidManifestConfig.SupportedAspectRatioMode == 0)
                    return "1.86";
            }

            return string.Empty;
        }

        /// <summary>
        /// An explicit default orientation wins; LandscapeRight maps to reverseLandscape and
        /// LandscapeLeft to landscape. For any other value the allowed auto-rotations decide: both
        /// portrait and landscape allowed gives fullUser, one side gives userPortrait or
        /// userLandscape, none gives unspecified.
        /// </summary>
        string GetOrientationAttr()
        {
            var orientation = AndroidManifestConfig.DefaultInterfaceOrientation;
            var orientationAttr = default(string);
            // Either portrait direction counts as allowing portrait rotation; the same holds for
            // the two landscape directions on the next line.
            var allowsPortraitRotation = AndroidManifestConfig.AllowedAutorotateToPortrait || AndroidManifestConfig.AllowedAutorotateToPortraitUpsideDown;
            var allowsLandscapeRotation = AndroidManifestConfig.AllowedAutorotateToLandscapeLeft || AndroidManifestConfig.AllowedAutorotateToLandscapeRight;

            if (orientation == AndroidOrientation.Portrait)
                orientationAttr = "portrait";
            else if (orientation == AndroidOrientation.PortraitUpsideDown)
                orientationAttr = "reversePortrait";
            else if (orientation == AndroidOrientation.LandscapeRight)
                orientationAttr = "reverseLandscape";
            else if (orientation == AndroidOrientation.LandscapeLeft)
                orientationAttr = "landscape";
            else if (allowsPortraitRotation & allowsLandscapeRotation)
                orientationAttr = "fullUser";
            else if (allowsPortraitRotation)
                orientationAttr = "userPortrait";
            else if (allowsLandscapeRotation)
                orientationAttr = "userLandscape";
            else
                orientationAttr = "unspecified";

            return orientationAttr;
        }

        // HACK: Because we set Chrome OS windowing size and orientation with a single config element
        // We transform the window mode and orientation mode into something more readable by the OS
        string GetChromeOSOrientationAttr(string androidOrientationAttr)
        {
            // Substring match ignoring case, so reversePortrait and userPortrait map to portrait
            // and reverseLandscape and userLandscape to landscape; fullUser and unspecified fall
            // through to the window checks.
            var expectedAndroidOrientationAttr = default(string);
            if (androidOrientationAttr.Contains("portrait", StringComparison.InvariantCultureIgnoreCase))
                expectedAndroidOrientationAttr = "portrait";
            else if (androidOrientationAttr.Contains("landscape", StringComparison.InvariantCultureIgnoreCase))
                expectedAndroidOrientationAttr = "landscape";

            if (!string.IsNullOrEmpty(expectedAndroidOrientationAttr))
                return expectedAndroidOrientationAttr;

            // Outside windowed mode an undecided orientation defaults to landscape.
            if (AndroidManifestConfig.FullScreenMode != AndroidFullScreenMode.Windowed)
                // By default, set to landscape
                return "landscape";

            // In windowed mode the default window shape decides. Example: 800x1200 gives portrait;
            // 1000x1000 with a 400x600 minimum gives portrait; 1000x1000 with a 600x400 minimum
            // gives landscape.
            if (AndroidManifestConfig.DefaultWindowWidth < AndroidManifestConfig.DefaultWindowHeight)
                return "portrait";

            if (AndroidManifestConfig.DefaultWindowWidth == AndroidManifestConfig.DefaultWindowHeight &&
                (AndroidManifestConfig.MinimumWindowWidth < AndroidManifestConfig.MinimumWindowHeight))
                return "portrait";

            return "landscape";
        }

        /// <summary>
        /// Adds permissions and hardware features to the library manifest from script feature usage
        /// and a few settings; touchscreen is always added, the rest only when their check passes.
        /// </summary>
        void SetPermissionAttributes(Unity.Android.GradleProject.Manifest.Manifest manifest, ManifestDiagnostics diagnostics)
        {
            // The Or operator means INTERNET is added when any networking feature is used, any of
            // the three services is on, the player is a development build, or the permission is
            // forced.
            ManifestDiagnostics.Settings networkSettings = GetNetworkSettings();
            networkSettings.Add(RawArguments.Development, "Development player");
            networkSettings.Add(AndroidManifestConfig.ForceInternetPermission, "Force Internet Permission");
            if (diagnostics.Eval(networkSettings, $"{kPermissionInternet} was added", ManifestDiagnostics.Operator.Or))
                manifest.AddUsesPermission(kPermissionInternet);

            // Plain string entries name script features; either multicast-related use adds the
            // Wi-Fi multicast permission.
            if (diagnostics
                .Eval(
                new ManifestDiagnostics.Settings
                {
                    "UnityEngine.Networking.NetworkTransport::SetMulticastLock",
                    "UnityEngine.Networking.NetworkDiscovery"
                },
                $"{kPermissionChangeWifiMulticastState} was added",
                ManifestDiagnostics.Operator.Or))
            {
                manifest.AddUsesPermission(kPermissionChangeWifiMulticastState);
            }

            // Vibrate
            if (diagnostics.EvalFeatureUsage("UnityEngine.Handheld::Vibrate", $"{kPermissionVibrate} was added"))
                manifest.AddUsesPermission(kPermissionVibrate);

            // Access network state
            if (diagnostics.EvalFeatureUsage("UnityEngine.Application::get_internetReachability", $"{kPermissionAccessNetworkState} was added"))
                manifest.AddUsesPermission(kPermissionAccessNetworkState);

            // Location
            if (diagnostics.EvalFeatureUsage("UnityEngine.Input::get_location", "Location related settings were added"))
            {
                // Low accuracy requests only coarse location; otherwise fine location, plus coarse
                // from SDK 31 where both must be requested together.
                if (AndroidManifestConfig.UseLowAccuracyLocation)
                {
                    manifest.AddUsesPermission(kPermissionAccessCoarseLocation);
                }
                else
                {
                    manifest.AddUsesPermission(kPermissionAccessFineLocation);
                    if (AndroidManifestConfig.TargetSDKVersion >= API.S__31)
                        manifest.AddUsesPermission(kPermissionAccessCoarseLocation);
                }

                // Both location features are added with false, so devices without GPS are not
                // excluded.
                manifest.AddUsesFeature(kHardwareLocationGps, false);
                manifest.AddUsesFeature(kHardwareLocation, false);
            }

            // Camera (WebCamTexture)
            if (diagnostics.EvalFeatureUsage("UnityEngine.WebCamTexture", $"{kPermissionCamera}, {kHardwareCamera} (Auto Focus, Front) were added"))
            {
                // Camera permission may already have been added by the ARCore branch; both paths
                // call AddUsesPermission with the same name.
                manifest.AddUsesPermission(kPermissionCamera);
                manifest.AddUsesFeature(kHardwareCamera, false);
                manifest.AddUsesFeature(kHardwareCameraAutoFocus, false);
                manifest.AddUsesFeature(kHardwareCameraFront, false);
            }

            // Mic (Microphone)
            if (diagnostics.EvalFeatureUsage("UnityEngine.Microphone", $"{kPermissionRecordAudio}, {kPermissionModifyAudioSettings}, {kPermissionBluetooth}, {kHardwareMicrophone} were added"))
            {
                // Microphone use adds record-audio, modify-audio-settings and Bluetooth
                // permissions together with the microphone feature.
                manifest.AddUsesPermission(kPermissionRecordAudio);
                manifest.AddUsesPermission(kPermissionModifyAudioSettings);
                manifest.AddUsesPermission(kPermissionBluetooth);
                manifest.AddUsesFeature(kHardwareMicrophone, false);
            }

            // OBB data lives in external storage, so reading it needs the read permission.
            if (diagnostics.EvalSettingsValue(RawArguments.UsingObb, "OBB was enabled", $"{kPermissionReadExternalStorage} was enabled"))
            {
                manifest.AddUsesPermission(kPermissionReadExternalStorage);
            }

            // Write access comes only from the explicit Force SDCard setting.
            if (diagnostics.EvalSettingsValue(AndroidManifestConfig.ForceSDCardPermission, "Force SDCard Permission", $"{kPermissionWriteExternalStorage} was added"))
            {
                manifest.AddUsesPermission(kPermissionWriteExternalStorage);
            }

            // Accelerometer
            if (diagnostics.Eval(new ManifestDiagnostics.Settings
                {
                    "UnityEngine.Input::get_acceleration",
                    "UnityEngine.Input::GetAccelerationEvent",
                    "UnityEngine.Input::get_accelerationEvents",
                    "UnityEngine.Input::get_accelerationEventCount",
                },
                $"{kHardwareAccelerometer} was added",
                ManifestDiagnostics.Operator.Or))
                manifest.AddUsesFeature(kHardwareAccelerometer, false);
            // Touchscreen
            manifest.AddUsesFeature(kHardwareTouchscreen, false);

            // Multitouch
            if (diagnostics
                .Eval(
                new ManifestDiagnostics.Settings
                {
                    "UnityEngine.Input::get_touches",
                    "UnityEngine.Input::GetTouch",
                    "UnityEngine.Input::get_touchCount",
                    "UnityEngine.Input::get_multiTouchEnabled",
                    "UnityEngine.Input::set_multiTouchEnabled",
                },
                $"{kHardwareMultitouch}, {kHardwareMultitouchDistinct} were enabled",
                ManifestDiagnostics.Operator.Or))
            {
                // Any of the five touch accessors adds multitouch; the distinct feature is added
                // together with it, never alone.
                manifest.AddUsesFeature(kHardwareMultitouch, false);

                // Novel multitouch feature does not get inserted when multitouch-distinct is not set, preventing Google Play point tracking from being distinct for each finger touched
                manifest.AddUsesFeature(kHardwareMultitouchDistinct, false);
            }
        }

        /// <summary>
        /// Returns a new Settings object each time, so the Development and Force Internet entries
        /// that SetPermissionAttributes appends stay local to that call.
        /// </summary>
        ManifestDiagnostics.Settings GetNetworkSettings()
        {
            // String entries are script feature names checked through the FeatureValidator; the
            // bool-and-text pairs are service flags with their diagnostics description.
            return new ManifestDiagnostics.Settings
            {
                "UnityEngine.Networking",
                "System.Net.Sockets",
                "UnityEngine.Network",
                "UnityEngine.RPC",
                "UnityEngine.WWW",
                "UnityEngine.Ping",
                "UnityEngine.Networking.UnityWebRequest",
                { Services.EnableAnalytics, "Analytics" },
                { Services.EnablePerformanceReporting, "Performance Reporting" },
                { Services.EnableCrashReporting, "Crash Reporting" }
            };
        }

        /// <summary>
        /// Called while the build graph is set up; nothing is generated yet. It only describes the
        /// action: the returned paths are the two manifests, while the diagnostics files are
        /// declared as extra outputs but not returned.
        /// </summary>
        public static NPath[] Setup(NPath artifactsPath, NPath projectPath, PlayerBuildConfig playerConfiguration, AndroidPlayerBuildConfiguration androidConfiguration, AndroidManifestConfiguration manifestConfiguration, List<NPath> featureCheckList)
        {
            // An OBB split means the build uses an OBB, which later adds the read-storage
            // permission.
            var arguments = new Arguments
            {
                Configuration = manifestConfiguration,
                Development = playerConfiguration.Development,
                UsingObb = androidConfiguration.ApplicationSplitMode == AndroidApplicationSplitMode.Obb,
                GradleResourcesInformation = androidConfiguration.GradleResourcesInformation,
                LauncherManifestDiagnosticsPath = artifactsPath.Combine("LauncherManifestDiag.txt").ToString(),
                LibraryManifestDiagnosticsPath = artifactsPath.Combine("LibraryManifestDiag.txt").ToString(),
                ProjectPath = projectPath.ToString(),
                Services = playerConfiguration.Services,
                FeatureChecklist = featureCheckList.Select(f => f.ToString()).ToArray()
            };
            // Output paths are the configured manifest paths under the project folder, the same
            // combination the constructor uses when writing.
            var outputs = new[]
            {
                projectPath.Combine(arguments.Configuration.LauncherManifestPath),
                projectPath.Combine(arguments.Configuration.LibraryManifestPath)
            };
            // Diagnostics files are declared as outputs too, so the backend knows every file the
            // action writes.
            var additionalOutputs = new[] { (NPath)arguments.LauncherManifestDiagnosticsPath, arguments.LibraryManifestDiagnosticsPath }.Concat(outputs);
            // The feature checklist and both templates are declared as inputs, so a change to any
            // of them makes the backend run the action again.
            var inputs = new List<NPath>();
            inputs.Add(featureCheckList);
            inputs.Add(manifestConfiguration.LauncherManifestTemplatePath);
            inputs.Add(manifestConfiguration.LibraryManifestTemplatePath);
            // Run is registered together with the arguments and is invoked later by the backend
            // when the declared outputs need rebuilding.
            Backend.Current.AddCSharpAction("Generate Manifests", additionalOutputs.ToArray(), inputs.ToArray(), Run, arguments);
            return outputs;
        }
    }
}
