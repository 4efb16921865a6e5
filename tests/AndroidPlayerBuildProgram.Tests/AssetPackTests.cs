/*
 * Checks how the program splits exported game data when ApplicationSplitMode is AssetPack, and how
 * folders listed in CustomAssetPacks become Gradle asset-pack modules. Each test copies the
 * example project into a fresh temporary folder through ExampleRun, edits one input JSON file,
 * starts the program with dotnet exec, and then inspects files under the Gradle project folder.
 * The first test starts twice in the same folder, so its second half depends on what the first
 * start left behind.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace AndroidPlayerBuildProgram.Tests
{
    public class AssetPackTests
    {
        /// <summary>
        /// Gradle project folder, relative to the example root; every path checked below sits under
        /// it.
        /// </summary>
        const string kProject = "Build/ExampleGame";

        [Fact]
        public void SecondStartPlacesDataInTheCoreAndStreamingPacks()
        {
            using (var run = new ExampleRun())
            {
                // Only the split mode changes; the rest of the input stays as the example ships
                // it.
                run.Edit("AndroidPlayerBuildConfiguration", json => json["ApplicationSplitMode"] = "AssetPack");
                Assert.True(run.Start() == 0, run.Output);
                // After the first start every data file, config.txt and sharedassets0 included, is
                // still in the base module, and settings.gradle names no asset pack. FilesUnder
                // sorts ordinally, so the expected arrays must be in that order.
                Assert.Equal(new[] { "bin/Data/globalgamemanagers", "bin/Data/level0.split0", "bin/Data/sharedassets0.assets.split0", "bin/Data/unity default resources", "bin/Data/unity_app_guid", "config.txt", "memoryadvice/default.json" },
                    run.FilesUnder($"{kProject}/unityLibrary/src/main/assets"));
                Assert.Contains("\"AssetType\": \"Streaming\"", run.Read("Library/Bee/artifacts/Android/AssetPacks/assets_info.json"));
                Assert.DoesNotContain("UnityDataAssetPack", run.Read($"{kProject}/settings.gradle"));

                // Over the first start's folder: the files now in packs leave the base module.
                Assert.True(run.Start() == 0, run.Output);
                Assert.Equal(new[] { "bin/Data/globalgamemanagers", "bin/Data/level0.split0", "bin/Data/unity default resources", "bin/Data/unity_app_guid", "memoryadvice/default.json" },
                    run.FilesUnder($"{kProject}/unityLibrary/src/main/assets"));
                // config.txt goes to the streaming pack and sharedassets0.assets.split0 to the
                // data pack. The lists are compared exactly, so any extra file fails the test.
                Assert.Equal(new[] { "config.txt" }, run.FilesUnder($"{kProject}/UnityStreamingAssetsPack/src/main/assets"));
                Assert.Equal(new[] { "bin/Data/sharedassets0.assets.split0" }, run.FilesUnder($"{kProject}/UnityDataAssetPack/src/main/assets"));
                // Both pack modules are included in alphabetical order, and the launcher lists
                // them in that same order as its assetPacks.
                Assert.Contains("include ':UnityDataAssetPack'\ninclude ':UnityStreamingAssetsPack'\n", run.Read($"{kProject}/settings.gradle"));
                Assert.Contains("assetPacks = [':UnityDataAssetPack', ':UnityStreamingAssetsPack']", run.Read($"{kProject}/launcher/build.gradle"));
                // The data pack is delivered at install time, and the streaming-assets pack
                // follows as fast-follow.
                Assert.Contains("deliveryType = 'install-time'", run.Read($"{kProject}/UnityDataAssetPack/build.gradle"));
                Assert.Contains("deliveryType = 'fast-follow'", run.Read($"{kProject}/UnityStreamingAssetsPack/build.gradle"));
            }
        }

        [Fact]
        public void CustomPackFoldersAreCopiedAndDeclaredOnDemand()
        {
            using (var run = new ExampleRun())
            {
                // The .meta file and .DS_Store are written so the test can show that neither is
                // copied into the pack.
                run.WriteFile("Assets/Extras.androidpack/maps/a.bin", "a");
                run.WriteFile("Assets/Extras.androidpack/maps/a.bin.meta", "");
                run.WriteFile("Assets/Extras.androidpack/.DS_Store", "");
                run.WriteFile("Assets/Own.androidpack/b.bin", "b");
                // Own ships its own build.gradle, which must come out verbatim instead of a
                // generated one.
                run.WriteFile("Assets/Own.androidpack/build.gradle", "// own\n");
                run.Edit("AndroidPlayerBuildConfiguration", json => json["CustomAssetPacks"] = new JsonArray("Assets/Extras.androidpack", "Assets/Own.androidpack"));
                Assert.True(run.Start() == 0, run.Output);
                // The module is named after the folder without .androidpack, and its files land
                // under src/main/assets beside a build.gradle.
                Assert.Equal(new[] { "build.gradle", "src/main/assets/maps/a.bin" }, run.FilesUnder($"{kProject}/Extras"));
                Assert.Contains("deliveryType = 'on-demand'", run.Read($"{kProject}/Extras/build.gradle"));
                Assert.Equal(new[] { "build.gradle", "src/main/assets/b.bin" }, run.FilesUnder($"{kProject}/Own"));
                Assert.Equal("// own\n", run.Read($"{kProject}/Own/build.gradle"));
                Assert.Contains("include ':Extras'\ninclude ':Own'\n", run.Read($"{kProject}/settings.gradle"));
            }
        }
    }
}
