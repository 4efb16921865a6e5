/*
 * Checks the library and launcher AndroidManifest.xml files and the diagnostic reports the program
 * writes beside them. WriteGameAssembly emits a Game.dll whose single method refers to chosen
 * engine types and methods, so the program's scan of game code finds them and adds permissions and
 * features. The loop tests reuse one temporary project and edit AndroidManifestConfiguration
 * before each start. The last test calls FeatureValidator and ManifestDiagnostics directly,
 * without starting the program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json.Nodes;
using AndroidPlayerBuildProgram.Actions;
using NiceIO;
using PlayerBuildProgramLibrary;
using Xunit;

namespace AndroidPlayerBuildProgram.Tests
{
    public class ManifestTests
    {
        /// <summary>
        /// Library manifest path, read by most tests below.
        /// </summary>
        const string kLibrary = "Build/ExampleGame/unityLibrary/src/main/AndroidManifest.xml";

        /// <summary>
        /// Permission, Feature and Meta build the exact element text the manifest must contain,
        /// with attributes in this order and self-closing tags.
        /// </summary>
        static string Permission(string name) => $"<uses-permission android:name=\"android.permission.{name}\" />";

        static string Feature(string name, bool required) => $"<uses-feature android:name=\"android.hardware.{name}\" android:required=\"{(required ? "true" : "false")}\" />";

        static string Meta(string name, string value) => $"<meta-data android:name=\"{name}\" android:value=\"{value}\" />";

        // A staging assembly using types ("Ns.Type") and methods ("Ns.Type::m") of an engine it only references.
        static void WriteGameAssembly(ExampleRun run, params string[] used)
        {
            // Both assemblies are built against the running core library so that their references
            // resolve.
            var core = typeof(object).Assembly;
            // The engine assembly is never saved; its types only give Game.dll tokens and member
            // references under the UnityEngine assembly name.
            var engine = new PersistedAssemblyBuilder(new AssemblyName("UnityEngine"), core).DefineDynamicModule("UnityEngine");
            var types = new Dictionary<string, TypeBuilder>();
            var game = new PersistedAssemblyBuilder(new AssemblyName("Game"), core);
            var player = game.DefineDynamicModule("Game").DefineType("Game.Player", TypeAttributes.Public);
            var il = player.DefineMethod("Start", MethodAttributes.Public | MethodAttributes.Static).GetILGenerator();
            // Each entry is split on ::, so "UnityEngine.Input::get_touches" gives a type and a
            // method name, while "UnityEngine.WebCamTexture" gives a type only.
            foreach (var parts in used.Select(u => u.Split("::")))
            {
                // A type used twice is defined once, so both Input methods are defined on the same
                // type.
                if (!types.TryGetValue(parts[0], out var type))
                    types[parts[0]] = type = engine.DefineType(parts[0], TypeAttributes.Public);
                // A bare type is referenced through ldtoken, and a method through a call to a new
                // static int method.
                if (parts.Length == 1)
                    il.Emit(OpCodes.Ldtoken, type);
                else
                    il.Emit(OpCodes.Call, type.DefineMethod(parts[1], MethodAttributes.Public | MethodAttributes.Static, typeof(int), null));
                // Each value pushed is popped, so the stack is empty at ret.
                il.Emit(OpCodes.Pop);
            }
            il.Emit(OpCodes.Ret);
            // Game.Player must be created before the assembly is saved.
            player.CreateType();
            Directory.CreateDirectory(run.PathOf("Temp/StagingArea/Data/Managed"));
            game.Save(run.PathOf("Temp/StagingArea/Data/Managed/Game.dll"));
        }

        [Fact]
        public void ManifestsFollowTheGameCodeAndTheSettings()
        {
            using (var run = new ExampleRun())
            {
                // WebCamTexture stands for camera use, and the two Input getters for touches and
                // location; the permissions and features below follow from these.
                WriteGameAssembly(run, "UnityEngine.WebCamTexture", "UnityEngine.Input::get_touches", "UnityEngine.Input::get_location");
                run.Edit("PlayerBuildConfig", j => j["Development"] = true);
                run.Edit("AndroidPlayerBuildConfiguration", j => j["ApplicationSplitMode"] = "Obb");
                run.Edit("AndroidManifestConfiguration", j =>
                {
                    j["PackageName"] = "com.example.tv";
                    // ForceInternal comes out as internalOnly in the launcher manifest.
                    j["PreferredInstallLocation"] = "ForceInternal";
                    j["TargetSDKVersion"] = 31;
                    j["TVCompatibility"] = true;
                    j["BannerEnabled"] = true;
                    j["FullScreenMode"] = "Windowed";
                    j["ChromeOSInputEmulation"] = false;
                    j["PreserveFramebufferAlpha"] = true;
                });
                Assert.True(run.Start() == 0, run.Output);
                var launcher = run.Read("Build/ExampleGame/launcher/src/main/AndroidManifest.xml");
                Assert.Contains("android:installLocation=\"internalOnly\" package=\"com.example.tv\"", launcher);
                Assert.Contains("android:banner=\"@drawable/app_banner\"", launcher);
                var library = run.Read(kLibrary);
                // Each permission and each optional feature is looked for as a whole element,
                // built by the helpers above.
                foreach (var name in "INTERNET ACCESS_FINE_LOCATION ACCESS_COARSE_LOCATION CAMERA READ_EXTERNAL_STORAGE".Split(' '))
                    Assert.Contains(Permission(name), library);
                foreach (var name in "camera camera.autofocus camera.front touchscreen.multitouch touchscreen.multitouch.distinct".Split(' '))
                    Assert.Contains(Feature(name, false), library);
                foreach (var part in new[] { "exported=\"true\"", "isGame=\"true\"", "category.LEANBACK_LAUNCHER\" />" })
                    Assert.Contains(part, library);
                Assert.Contains("<layout android:defaultWidth=\"1920dp\" android:defaultHeight=\"1080dp\" android:minWidth=\"400dp\" android:minHeight=\"300dp\" />", library);
                // The report marks each rule with [yes]/[no] or [applied]/[not applied]; the
                // checks span line breaks, so the order of lines matters.
                var report = run.Read("Library/Bee/artifacts/Android/Manifest/LibraryManifestDiag.txt");
                Assert.Contains("\n    [yes] Development player\n", report);
                Assert.Contains("Front) were added\n    [yes] Feature 'UnityEngine.WebCamTexture' is used\n", report);
                Assert.Contains("[applied] Setting android.hardware.type.pc to false\n    [yes] Chrome OS Input Emulation was disabled\n", report);
                Assert.DoesNotContain("$", report);
                // VIBRATE is not applied because the game code never uses
                // UnityEngine.Handheld::Vibrate.
                Assert.Contains("[not applied] android.permission.VIBRATE was added\n    [no] Feature 'UnityEngine.Handheld::Vibrate'", report);
                Assert.Contains("[applied] @drawable/app_banner resource was set (all of)\n", run.Read("Library/Bee/artifacts/Android/Manifest/LauncherManifestDiag.txt"));
            }
        }

        [Fact]
        public void GlesVersionAndVulkanFollowTheGraphicsDevices()
        {
            using (var run = new ExampleRun())
            {
                // AEP is asked for in every case, but added only with ES 3.1; Vulkan only when listed.
                foreach (var (devices, es32, version, feature) in new[]
                {
                    ("Vulkan", false, "0x00020000", Feature("vulkan.version", true)),
                    ("Vulkan,OpenGLES3", true, "0x00030002", Feature("vulkan.version", false)),
                    ("OpenGLES3", false, "0x00030001", Feature("opengles.aep", true)),
                    ("OpenGLES3,OpenGLES2", true, "0x00020000", null)
                })
                {
                    // The same project is edited before each start, so each case sets all three
                    // fields it depends on.
                    run.Edit("AndroidManifestConfiguration", j =>
                    {
                        j["GraphicsDevices"] = new JsonArray(devices.Split(',').Select(d => JsonValue.Create(d)).ToArray());
                        j["OpenGLRequireES31AEP"] = true;
                        j["OpenGLRequireES32"] = es32;
                    });
                    Assert.True(run.Start() == 0, run.Output);
                    var library = run.Read(kLibrary);
                    // Vulkan alone gives 0x00020000; ES 3.2 requested with OpenGLES3 gives
                    // 0x00030002; OpenGLES3 alone gives 0x00030001; adding OpenGLES2 drops it back
                    // to 0x00020000.
                    Assert.Contains($"<uses-feature android:glEsVersion=\"{version}\" />", library);
                    Assert.Equal(version == "0x00030001", library.Contains("aep"));
                    // When a case expects no feature, the test checks that no vulkan text appears
                    // at all; otherwise the exact feature element must be present.
                    Assert.Equal(feature != null, library.Contains(feature ?? "vulkan"));
                }
            }
        }

        [Fact]
        public void OrientationAndAspectRatioFollowTheSettings()
        {
            using (var run = new ExampleRun())
            {
                // Each tuple holds the target SDK, default orientation, autorotate flags, windowed
                // or not, aspect mode, and the expected values described below.
                foreach (var (sdk, orientation, portrait, landscape, windowed, aspectMode, expected) in new[]
                {
                    (30, "LandscapeRight", true, true, false, 2, "reverseLandscape 2.4 maximize landscape"),
                    (25, "AutoRotation", true, false, false, 1, "userPortrait 2.1"),
                    (34, "AutoRotation", false, false, true, 0, "unspecified 1.86 tablet portrait")
                })
                {
                    run.Edit("AndroidManifestConfiguration", j =>
                    {
                        // Resizable window and height 2400 are the same in every case; only the
                        // tuple fields vary.
                        j["TargetSDKVersion"] = sdk;
                        j["ResizableWindow"] = true;
                        j["DefaultInterfaceOrientation"] = orientation;
                        j["AllowedAutorotateToPortrait"] = portrait;
                        j["AllowedAutorotateToLandscapeLeft"] = landscape;
                        j["AllowedAutorotateToLandscapeRight"] = landscape;
                        j["FullScreenMode"] = windowed ? "Windowed" : "FullScreenWindow";
                        j["DefaultWindowHeight"] = 2400;
                        j["SupportedAspectRatioMode"] = aspectMode;
                    });
                    Assert.True(run.Start() == 0, run.Output);
                    var library = run.Read(kLibrary);
                    // Expected: orientation, max aspect ratio, then (from API 30) ChromeOS size and orientation.
                    var parts = expected.Split(' ');
                    // LandscapeRight maps to reverseLandscape; AutoRotation gives userPortrait
                    // with only portrait allowed and unspecified with nothing allowed.
                    Assert.Contains($"screenOrientation=\"{parts[0]}\"", library);
                    Assert.Contains(Meta("android.max_aspect", parts[1]), library);
                    // The maxAspectRatio attribute is written only from SDK 26, while the
                    // android.max_aspect meta-data appears in every case.
                    Assert.Equal(sdk >= 26, library.Contains($"maxAspectRatio=\"{parts[1]}\""));
                    // Freeform window preferences appear only from SDK 30.
                    Assert.Equal(sdk >= 30, library.Contains("Freeform"));
                    if (sdk >= 30)
                    {
                        Assert.Contains(Meta("WindowManagerPreference:FreeformWindowSize", parts[2]), library);
                        Assert.Contains(Meta("WindowManagerPreference:FreeformWindowOrientation", parts[3]), library);
                    }
                }
            }
        }

        [Fact]
        public void AFeatureOutsideTheCheckedOnesThrows()
        {
            // The validator gets one checked feature and an empty NPath array.
            var validator = new FeatureValidator(new[] { new Feature("UnityEngine.WebCamTexture") }, new NPath[0]);
            var diagnostics = new ManifestDiagnostics(validator);
            // The checked feature evaluates to false here, with no paths given to the validator.
            Assert.False(diagnostics.EvalFeatureUsage("UnityEngine.WebCamTexture", "camera"));
            // A feature outside the validator's list throws instead of returning false.
            var error = Assert.Throws<Exception>(() => diagnostics.EvalFeatureUsage("UnityEngine.Microphone", "microphone"));
            Assert.Equal("Feature 'UnityEngine.Microphone' is not among the checked features", error.Message);
        }
    }
}
