/*
 * Checks the Gradle files the program writes from GradleProjectCreateInfo and PlayerBuildConfig.
 * The first test adds a package folder, a Kotlin source, an Android library and a ProGuard file to
 * the example. It then reads the unityLibrary, launcher and settings Gradle files to see that
 * Packages/ paths are replaced by the real package folder. The second test switches BuildSystem to
 * VisualStudio and checks that the project moves under a Gradle subfolder.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace AndroidPlayerBuildProgram.Tests
{
    public class GradleProjectTests
    {
        const string kProject = "Build/ExampleGame";

        [Fact]
        public void GradleFilesHoldTheCreateInfoWithPackagePathsResolved()
        {
            using (var run = new ExampleRun())
            {
                // Absolute path of the package folder; the Packages/com.example.plugin prefix in
                // the inputs must resolve to it.
                var package = run.PathOf("PackageCache/com.example.plugin");
                run.WriteFile("PackageCache/com.example.plugin/Kotlin/Hello.kt", "");
                run.WriteFile("Assets/Plugins/Android/Widgets.androidlib/AndroidManifest.xml", "<manifest/>");
                run.WriteFile("Assets/Plugins/Android/proguard-user.txt", "-keep class com.example.** { *; }\n");
                // PackageFolders maps a package name to its folder, and the Packages/ paths set
                // below resolve through this map.
                run.Edit("PlayerBuildConfig", json => json["PackageFolders"] = new JsonObject { ["com.example.plugin"] = package });
                run.Edit("AndroidPlayerBuildConfiguration", json =>
                {
                    var info = json["GradleProjectCreateInfo"];
                    // Per-ABI splitting shows up as abiFilters in the library and as an include
                    // list in the launcher.
                    info["BuildApkPerCpuArchitecture"] = true;
                    info["KotlinSourcePaths"] = new JsonArray(new JsonObject { ["Path"] = "Packages/com.example.plugin/Kotlin" });
                    info["AARFiles"] = new JsonArray("Packages/com.example.plugin/billing.aar");
                    info["AndroidLibraries"] = new JsonArray("Assets/Plugins/Android/Widgets.androidlib");
                    info["ProguardUserPath"] = "Assets/Plugins/Android/proguard-user.txt";
                });
                Assert.True(run.Start() == 0, run.Output);

                var library = run.Read($"{kProject}/unityLibrary/build.gradle");
                Assert.Contains("abiFilters 'armeabi-v7a', 'arm64-v8a'", library);
                // A resolved path keeps its suffix, so Packages/com.example.plugin/Kotlin becomes
                // the package folder plus /Kotlin.
                Assert.Contains($"kotlin.srcDirs += ['{package}/Kotlin']", library);
                Assert.Contains($"implementation files('{package}/billing.aar')", library);
                Assert.Contains("implementation project(':Widgets.androidlib')", library);
                Assert.Contains("consumerProguardFiles 'proguard-unity.txt', 'proguard-user.txt'", library);
                // The user ProGuard file is copied beside proguard-unity.txt, and both are listed
                // as consumer files.
                Assert.Equal("-keep class com.example.** { *; }\n", run.Read($"{kProject}/unityLibrary/proguard-user.txt"));
                Assert.True(run.Exists($"{kProject}/unityLibrary/proguard-unity.txt"));
                var launcher = run.Read($"{kProject}/launcher/build.gradle");
                Assert.Contains("applicationId 'com.example.game'", launcher);
                Assert.Contains("versionCode 7", launcher);
                Assert.Contains("include 'armeabi-v7a', 'arm64-v8a'", launcher);
                Assert.Contains("include ':Widgets.androidlib'\n", run.Read($"{kProject}/settings.gradle"));
                // The library module's build.gradle points at the manifest in the Assets folder by
                // absolute path.
                Assert.Contains($"'{run.PathOf("Assets/Plugins/Android/Widgets.androidlib")}/AndroidManifest.xml'", run.Read($"{kProject}/Widgets.androidlib/build.gradle"));
                // local.properties is compared whole, so any other key fails the test.
                Assert.Equal("sdk.dir=/opt/android-sdk\nndk.dir=/opt/android-sdk/ndk/27.2\n", run.Read($"{kProject}/local.properties"));
            }
        }

        [Fact]
        public void VisualStudioProjectGoesUnderItsRelativePathWithTheWrapperAndBuildsFolderInstallSkipsTheClassesJar()
        {
            using (var run = new ExampleRun())
            {
                // The VisualStudio build system puts the project under Gradle/ and adds the
                // wrapper files.
                run.Edit("AndroidPlayerBuildConfiguration", json => json["BuildSystem"] = "VisualStudio");
                run.Edit("PlayerBuildConfig", json => json["InstallIntoBuildsFolder"] = true);
                Assert.True(run.Start() == 0, run.Output);
                foreach (var file in new[] { "gradlew.bat", "gradle/wrapper/gradle-wrapper.jar", "settings.gradle", "unityLibrary/build.gradle", "launcher/build.gradle" })
                    Assert.True(run.Exists($"{kProject}/Gradle/{file}"), file);
                Assert.False(run.Exists($"{kProject}/settings.gradle"));
                // With InstallIntoBuildsFolder set, unity-classes.jar is not copied into libs.
                Assert.False(run.Exists($"{kProject}/Gradle/unityLibrary/libs/unity-classes.jar"));
            }
        }
    }
}
