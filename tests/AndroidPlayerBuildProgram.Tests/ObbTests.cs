/*
 * Checks the OBB split mode: which files stay in the APK assets, what the OBB zip holds and
 * compresses, and where the OBB and its push script go. SetObb edits the split mode, host
 * platform, per-CPU APK flag, no-compress options and export flag in one call. It is called again
 * in the same folder to change those settings between starts.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace AndroidPlayerBuildProgram.Tests
{
    public class ObbTests
    {
        /// <summary>
        /// NoCompressOptions keeps .ogg files and movie.mp4 stored rather than deflated; the first
        /// test checks this entry by entry.
        /// </summary>
        static void SetObb(ExampleRun run, string host, bool export, bool apkPerCpu = false)
        {
            run.Edit("AndroidPlayerBuildConfiguration", json =>
            {
                json["ApplicationSplitMode"] = "Obb";
                json["GradleProjectCreateInfo"]["HostPlatform"] = host;
                json["GradleProjectCreateInfo"]["BuildApkPerCpuArchitecture"] = apkPerCpu;
                json["GradleProjectCreateInfo"]["NoCompressOptions"] = JsonNode.Parse("{\"FileExtensions\":[\"ogg\"],\"RelativeFilePaths\":[\"movie.mp4\"]}");
            });
            run.Edit("PlayerBuildConfig", json => json["GenerateIdeProject"] = export);
        }

        [Fact]
        public void ObbHoldsTheDataButTheFirstScene()
        {
            using (var run = new ExampleRun())
            {
                // A thousand repeated characters compress well, so a deflated entry is plainly
                // smaller than its length.
                var text = new string('a', 1000);
                foreach (var name in new[] { "sharedassets0.assets", "sharedassets0.assets.resS", "data.unity3d.unityexp", "StreamingAssets/config.txt", "StreamingAssets/music.ogg", "StreamingAssets/movie.mp4" })
                    run.WriteFile($"Temp/StagingArea/Data/{name}", text);
                SetObb(run, "Windows", true);
                Assert.True(run.Start() == 0, run.Output);

                var library = "Build/ExampleGame/unityLibrary";
                // Only the first scene and core files stay in the APK assets, plus unity_obb_guid.
                Assert.Equal(new[] { "bin/Data/globalgamemanagers", "bin/Data/level0.split0", "bin/Data/unity default resources", "bin/Data/unity_app_guid", "memoryadvice/default.json", "unity_obb_guid" },
                    run.FilesUnder($"{library}/src/main/assets"));
                using (var obb = ZipFile.OpenRead(run.PathOf($"{library}/Example Game.main.obb")))
                {
                    var entries = obb.Entries.OrderBy(e => e.FullName, StringComparer.Ordinal).ToArray();
                    // data.unity3d.unityexp is stored as data.unity3d, streaming assets sit
                    // directly under assets/, and the OBB carries its own unity_obb_guid.
                    Assert.Equal(new[] { "assets/bin/Data/data.unity3d", "assets/bin/Data/sharedassets0.assets.resS", "assets/bin/Data/sharedassets0.assets.split0", "assets/config.txt", "assets/movie.mp4", "assets/music.ogg", "unity_obb_guid" },
                        entries.Select(e => e.FullName));
                    var deflated = new[] { "assets/bin/Data/sharedassets0.assets.split0", "assets/config.txt" };
                    // Only these two entries are compressed; the .resS file, data.unity3d and the
                    // no-compress files are stored.
                    Assert.All(entries, e => Assert.Equal(deflated.Contains(e.FullName), e.CompressedLength < e.Length));
                }

                var push = run.Read($"{library}/PushObb.cmd");
                // The push command appears three times in the script, and the device path is built
                // from main, version code 7 and the package name.
                Assert.Equal(3, push.Split("push \"Example Game.main.obb\"").Length - 1);
                Assert.Contains("/sdcard/Android/obb/com.example.game/main.7.com.example.game.obb", push);
                Assert.Contains("\"Obb\": \"Build/ExampleGame/unityLibrary/Example Game.main.obb\"", run.Read("data/AndroidPlayerBuildProgramOutput.json"));
            }
        }

        [Fact]
        public void ObbLiesBesideTheBuildWithoutPushScriptUnlessExporting()
        {
            using (var run = new ExampleRun())
            {
                SetObb(run, "Windows", false);
                Assert.True(run.Start() == 0, run.Output);
                // Without export, the OBB lies directly in Build, named after the project folder
                // without the space, and no .cmd script is written.
                Assert.Equal(new[] { "ExampleGame.main.obb" }, run.FilesUnder("Build").Where(f => f.EndsWith(".obb") || f.EndsWith(".cmd")));

                SetObb(run, "Windows", false, true);
                Assert.True(run.Start() == 0, run.Output);
                // With per-CPU APKs, the OBB goes inside the project folder under the spaced name.
                Assert.True(run.Exists("Build/ExampleGame/Example Game.main.obb"));
            }
        }
    }
}
