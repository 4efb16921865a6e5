/*
 * Checks how a build run copies and filters Android resource folders, patches styles and replaces
 * launcher icons from staged images, depending on target SDK and icon and manifest flags.
 * SetResources sets those inputs, and each test starts the run and compares the resulting resource
 * listings and file contents. A third test checks that a resource folder whose name has text after
 * its API level fails the start.
 */
using System.IO;
using Xunit;

namespace AndroidPlayerBuildProgram.Tests
{
    public class ResourcesTests
    {
        const string kLibraryRes = "Build/ExampleGame/unityLibrary/src/main/res";
        const string kLauncherRes = "Build/ExampleGame/launcher/src/main/res";

        /// <summary>
        /// One bool drives round and adaptive icon support together with the safe-area, TV and
        /// banner manifest options, so each start tests either all features on or all off.
        /// </summary>
        static void SetResources(ExampleRun run, int targetSdk, bool supported)
        {
            run.Edit("AndroidPlayerBuildConfiguration", json =>
            {
                var info = json["GradleResourcesInformation"];
                info["TargetSDKVersion"] = targetSdk;
                info["RoundIconsSupported"] = supported;
                info["AdaptiveIconsSupported"] = supported;
            });
            run.Edit("AndroidManifestConfiguration", json =>
            {
                json["RenderOutsideSafeArea"] = supported;
                json["TVCompatibility"] = supported;
                json["BannerEnabled"] = supported;
            });
        }

        [Fact]
        public void ResourcesAreFilteredPatchedAndIconsReplaced()
        {
            using (var run = new ExampleRun())
            {
                // Each staged file holds its own name as content, so a later read shows which
                // source ended up at each destination.
                foreach (var name in new[] { "res.mdpi.app_icon.png", "res.mdpi.app_icon_round.png", "res.mdpi.adaptive_icon-0.png", "res.mdpi.adaptive_icon-1.png", "app_splash.png" })
                    run.WriteFile($"Temp/StagingArea/{name}", name);
                // Target 28 with every feature off: only values-v28 styles are kept, patched to
                // the default cutout mode, and only the plain app icon is copied.
                SetResources(run, 28, false);
                Assert.True(run.Start() == 0, run.Output);
                Assert.Equal(new[] { "values-v28/styles.xml", "values/ids.xml", "values/styles.xml" }, run.FilesUnder(kLibraryRes));
                Assert.Contains("<item name=\"android:windowLayoutInDisplayCutoutMode\">default</item>", run.Read($"{kLibraryRes}/values-v28/styles.xml"));
                Assert.Contains("<string name=\"app_name\">Example Game</string>", run.Read($"{kLauncherRes}/values/strings.xml"));
                Assert.Equal(new[] { "drawable/unity_static_splash.png", "mipmap-mdpi/app_icon.png", "values/strings.xml" }, run.FilesUnder(kLauncherRes));
                Assert.Equal("res.mdpi.app_icon.png", run.Read($"{kLauncherRes}/mipmap-mdpi/app_icon.png"));
                Assert.True(run.Exists("Build/ExampleGame/unityLibrary/src/main/assets/memoryadvice/default.json"));

                // Removing Build keeps files from the first start out of the second start's
                // listings.
                Directory.Delete(run.PathOf("Build"), true);
                SetResources(run, 31, true);
                Assert.True(run.Start() == 0, run.Output);
                // Target 31 adds values-v30/freeformwindow.xml, and values-v28 styles stay
                // identical to the player's own copy.
                Assert.Equal(new[] { "values-v28/styles.xml", "values-v30/freeformwindow.xml", "values/ids.xml", "values/styles.xml" }, run.FilesUnder(kLibraryRes));
                Assert.Equal(run.Read("../AndroidPlayer/Apk/res/values-v28/styles.xml"), run.Read($"{kLibraryRes}/values-v28/styles.xml"));
                // With support on, the banner, round icon and adaptive icon layers are added next
                // to the plain icon.
                Assert.Equal(new[] { "drawable-xhdpi/app_banner.png", "drawable/unity_static_splash.png", "mipmap-anydpi-v26/app_icon.xml", "mipmap-mdpi/app_icon.png", "mipmap-mdpi/app_icon_round.png",
                    "mipmap-mdpi/ic_launcher_background.png", "mipmap-mdpi/ic_launcher_foreground.png", "values/strings.xml" }, run.FilesUnder(kLauncherRes));
                // The adaptive icon's layer 0 is expected as ic_launcher_background.
                Assert.Equal("res.mdpi.adaptive_icon-0.png", run.Read($"{kLauncherRes}/mipmap-mdpi/ic_launcher_background.png"));
                Assert.Equal("res.mdpi.app_icon_round.png", run.Read($"{kLauncherRes}/mipmap-mdpi/app_icon_round.png"));
            }
        }

        [Fact]
        public void DefaultAdaptiveIconStaysWithoutAReplacedAppIcon()
        {
            using (var run = new ExampleRun())
            {
                // With no staged app icon, the default adaptive icon XML and its layers are
                // expected to stay; no splash is staged here, so none appears.
                File.Delete(run.PathOf("Temp/StagingArea/res.mdpi.app_icon.png"));
                Assert.True(run.Start() == 0, run.Output);
                Assert.Equal(new[] { "mipmap-anydpi-v26/app_icon.xml", "mipmap-mdpi/app_icon.png", "mipmap-mdpi/ic_launcher_background.png", "mipmap-mdpi/ic_launcher_foreground.png", "values/strings.xml" },
                    run.FilesUnder(kLauncherRes));
            }
        }

        [Fact]
        public void ResourceFolderWithTextAfterItsApiLevelFails()
        {
            using (var run = new ExampleRun())
            {
                // Setting up reads nothing of the player folder before the styles.
                run.WriteFile("Player/Apk/res/values-v28-night/styles.xml", "<resources />");
                // Points PlayerPackage at the test's own "Player" folder so the bad
                // "values-v28-night" folder is read.
                run.Edit("PlayerBuildConfig", json => json["PlayerPackage"] = "Player");
                Assert.NotEqual(0, run.Start());
                Assert.Contains("Failed to resolve target API for 'values-v28-night'", run.Output);
            }
        }
    }
}
