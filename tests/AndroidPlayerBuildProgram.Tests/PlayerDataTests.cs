/*
 * Checks that one build run splits staged player data into fixed-size pieces and places streaming
 * assets and plugins in the Gradle project. It also checks that the run writes a shadow-file list
 * and an app GUID. The test stages inputs through ExampleRun and edits its JSON configs before the
 * first start. It then inspects the outputs and starts twice more to see when the GUID stays and
 * when it changes.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace AndroidPlayerBuildProgram.Tests
{
    public class PlayerDataTests
    {
        /// <summary>
        /// One piece is 1 MiB, so each expected ".splitN" count below follows from a file's size
        /// divided by this value, rounded up.
        /// </summary>
        const int kPieceSize = 1024 * 1024;
        const string kMain = "Build/ExampleGame/unityLibrary/src/main";

        [Fact]
        public void DataIsSplitAndPlacedWithPluginsGuidAndShadowList()
        {
            using (var run = new ExampleRun())
            {
                // This is 2 * 1048576 + 1 bytes, giving split0 and split1 full and split2 holding
                // one byte; the i % 251 pattern makes any reordering of pieces visible in the byte
                // comparison.
                var shared = Enumerable.Range(0, 2 * kPieceSize + 1).Select(i => (byte)(i % 251)).ToArray();
                File.WriteAllBytes(run.PathOf("Temp/StagingArea/Data/sharedassets0.assets"), shared);
                // Exactly one piece long, so only level0.split0 is expected, not an empty split1.
                File.WriteAllBytes(run.PathOf("Temp/StagingArea/Data/level0"), new byte[kPieceSize]);
                // An empty file still yields level1.split0 in the listing below.
                run.WriteFile("Temp/StagingArea/Data/level1", "");
                run.WriteFile("Temp/StagingArea/Data/StreamingAssets/level9.assets", "streamed");
                run.WriteFile("Temp/StagingArea/libs/armeabi-v7a/lib_burst_generated.so", "burst");
                run.WriteFile("Assets/lib_burst_generated.so", "burst plugin");
                run.WriteFile("Assets/billing.aar", "aar");
                // The burst plugin is sent to arm64-v8a, while the staged copy sits under
                // armeabi-v7a; both are expected to land side by side.
                run.Edit("PluginsData", json => json["Plugins"] = JsonNode.Parse(
                    "[{\"AssetPath\":\"Assets/lib_burst_generated.so\",\"DestinationPath\":\"unityLibrary/src/main/jniLibs/arm64-v8a/lib_burst_generated.so\"}," +
                    "{\"AssetPath\":\"Assets/billing.aar\",\"DestinationPath\":\"unityLibrary/libs/billing.aar\"}]"));
                run.Edit("AndroidPlayerBuildConfiguration", json => json["PatchPackage"] = true);
                Assert.True(run.Start() == 0, run.Output);

                var data = $"{kMain}/assets/bin/Data";
                // Managed/ contents are left out so the listing pins only data pieces and the
                // copied engine files.
                Assert.Equal(new[] { "globalgamemanagers", "level0.split0", "level1.split0", "sharedassets0.assets.split0", "sharedassets0.assets.split1", "sharedassets0.assets.split2", "unity default resources", "unity_app_guid" },
                    run.FilesUnder(data).Where(f => !f.StartsWith("Managed/")));
                // The three pieces joined in index order must reproduce the original bytes
                // exactly.
                Assert.Equal(shared, Enumerable.Range(0, 3).SelectMany(i => File.ReadAllBytes(run.PathOf($"{data}/sharedassets0.assets.split{i}"))));
                Assert.Equal(File.ReadAllText(run.PathOf("../AndroidPlayer/Data/unity default resources")), run.Read($"{data}/unity default resources"));
                Assert.Equal("streamed", run.Read($"{kMain}/assets/level9.assets"));
                Assert.Equal("aar", run.Read("Build/ExampleGame/unityLibrary/libs/billing.aar"));
                Assert.Equal("burst plugin", run.Read($"{kMain}/jniLibs/arm64-v8a/lib_burst_generated.so"));
                Assert.Equal("burst", run.Read($"{kMain}/jniLibs/armeabi-v7a/lib_burst_generated.so"));

                var shadow = run.Read("Build/ExampleGame/pram-shadow-files").Split('\n');
                // The first entry is the whole Data folder rather than each piece; the .aar under
                // unityLibrary/libs is not listed.
                Assert.Equal("unityLibrary/src/main/assets/bin/Data", shadow[0]);
                Assert.Contains("unityLibrary/src/main/assets/level9.assets", shadow);
                Assert.Contains("unityLibrary/src/main/jniLibs/arm64-v8a/lib_burst_generated.so", shadow);
                Assert.DoesNotContain("unityLibrary/libs/billing.aar", shadow);

                var guid = run.Read($"{data}/unity_app_guid");
                // A second start with nothing changed must keep the same GUID.
                Assert.True(run.Start() == 0, run.Output);
                Assert.Equal(guid, run.Read($"{data}/unity_app_guid"));
                // Changing the last byte touches only split2, yet the GUID must change.
                shared[shared.Length - 1]++;
                File.WriteAllBytes(run.PathOf("Temp/StagingArea/Data/sharedassets0.assets"), shared);
                Assert.True(run.Start() == 0, run.Output);
                Assert.NotEqual(guid, run.Read($"{data}/unity_app_guid"));
            }
        }
    }
}
