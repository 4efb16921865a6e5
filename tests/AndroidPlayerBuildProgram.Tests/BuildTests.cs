/*
 * Covers the default Mono export of the example project and two ways a start exits with code 1;
 * each test works in its own temporary copy through ExampleRun.
 */
using System.IO;
using Xunit;

namespace AndroidPlayerBuildProgram.Tests
{
    public class BuildTests
    {
        [Fact]
        public void ExampleExportsTheGradleProjectOfAMonoBuild()
        {
            using (var run = new ExampleRun())
            {
                // With the example input unchanged, the export holds both ARM ABIs with the Mono
                // runtime libraries.
                Assert.True(run.Start() == 0, run.Output);
                var library = "Build/ExampleGame/unityLibrary";
                Assert.True(run.Exists($"{library}/libs/unity-classes.jar"));
                foreach (var abi in new[] { "armeabi-v7a", "arm64-v8a" })
                {
                    Assert.True(run.Exists($"{library}/src/main/jniLibs/{abi}/libmain.so"));
                    Assert.True(run.Exists($"{library}/src/main/jniLibs/{abi}/libmonobdwgc-2.0.so"));
                }
                Assert.True(run.Exists($"{library}/src/main/java/com/unity3d/player/UnityPlayerGameActivity.java"));
                Assert.Contains("loadJavaClass(com.example.game.Billing.class.getName());", run.Read($"{library}/src/main/java/com/unity3d/JavaPluginPreloader.java"));
                Assert.Equal("level0 placeholder\n", run.Read($"{library}/src/main/assets/bin/Data/level0.split0"));
                // Only the length of unity_app_guid is checked, not its value.
                Assert.Equal(32, run.Read($"{library}/src/main/assets/bin/Data/unity_app_guid").Length);
                Assert.True(run.Exists("Build/ExampleGame/launcher/src/main/AndroidManifest.xml"));
                Assert.True(run.Exists($"{library}/src/main/AndroidManifest.xml"));
                // The output JSON reports its paths relative to the project root.
                var output = run.Read("data/AndroidPlayerBuildProgramOutput.json");
                Assert.Contains("\"GradleProjectDir\": \"Build/ExampleGame\"", output);
                Assert.Contains("\"PlayerManagedAssembliesDir\": \"Library/Bee/artifacts/Android/ManagedStripped\"", output);
                Assert.Contains("\"Il2CppBackupFolder\": \"Build/Il2CppBackup\"", output);
            }
        }

        [Fact]
        public void StartFailsWithoutTheStandInsOrAnInputFile()
        {
            using (var run = new ExampleRun())
            {
                // With "data" as the only argument, the default binary folder is not passed, and
                // the program exits with 1 after failing to load the Stubs assembly.
                Assert.Equal(1, run.Start("data"));
                Assert.Contains("Could not load file or assembly 'Stubs", run.Output);

                // This case uses the default arguments again but removes one input file; the error
                // names the type whose data is missing.
                File.Delete(run.PathOf("data/AndroidManifestConfiguration.json"));
                Assert.Equal(1, run.Start());
                Assert.Contains("No AndroidManifestConfiguration data", run.Output);
            }
        }
    }
}
