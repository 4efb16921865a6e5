/*
 * Checks that engine stripping links libunity.so for each ABI, strips its symbol table and debug
 * info into side files, and leaves a debuglink to the .sym.so. It also checks the Armv9 archive
 * and branch-protection flag on arm64-v8a, and that a development build keeps .symtab. ReadElf
 * runs the system readelf tool on each output and the assertions search its text.
 */
using System.Diagnostics;
using Xunit;

namespace AndroidPlayerBuildProgram.Tests
{
    public class StrippingTests
    {
        /// <summary>
        /// Uses -S for the section headers, -W for unwrapped lines, and -p .gnu_debuglink to dump
        /// the linked debug file name; a readelf on PATH is needed.
        /// </summary>
        static string ReadElf(string file)
        {
            var info = new ProcessStartInfo("readelf", $"-S -W -p .gnu_debuglink \"{file}\"") { RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps a full pipe buffer from blocking the
                // child process.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void StrippingBuildsLibUnityForEachAbi()
        {
            using (var run = new ExampleRun())
            {
                Il2CppTests.UseIl2Cpp(run, false);
                run.Edit("LinkerConfig", json => json["PerformEngineStripping"] = true);
                run.Edit("AndroidPlayerBuildConfiguration", json =>
                {
                    json["EnableArmv9SecurityFeatures"] = true;
                    json["CreateSymbols"] = "Public";
                });
                Assert.True(run.Start() == 0, run.Output);
                // For both ABIs the shipped library must keep .note.unity, point its debuglink at
                // libunity.sym.so and lack .symtab. Full debug info stays in libunity.dbg.so.
                foreach (var abi in new[] { "armeabi-v7a", "arm64-v8a" })
                {
                    var elf = ReadElf(run.PathOf($"Build/ExampleGame/unityLibrary/src/main/jniLibs/{abi}/libunity.so"));
                    Assert.Contains(" .note.unity ", elf);
                    Assert.Contains("libunity.sym.so", elf);
                    Assert.DoesNotContain(".symtab", elf);
                    Assert.Contains(".debug_info", ReadElf(run.PathOf($"Library/Bee/artifacts/Android/libunity/{abi}/libunity.dbg.so")));
                    Assert.True(run.Exists($"Library/Bee/artifacts/Android/libunity/{abi}/libunity.sym.so"));
                    Assert.True(run.Exists($"Build/ExampleGame/unityLibrary/symbols/{abi}/libunity.so"));
                }
                // Arm64 links the Armv9 folder's archive into the arm64-v8a library; its IL2CPP build gets PAC/BTI.
                Assert.Contains("StaticLibs/arm64-v8a-armv9/libunityruntime.a", run.Read("Library/Bee/artifacts/Android/libunity/arm64-v8a/unstripped/libunity.so.rsp"));
                Assert.Contains("-mbranch-protection=standard", run.Read("Build/ExampleGame/unityLibrary/src/main/jniLibs/arm64-v8a/libil2cpp.so"));

                // With Development on, the shipped arm64-v8a library keeps .symtab but still has
                // no .debug_info.
                run.Edit("PlayerBuildConfig", json => json["Development"] = true);
                Assert.True(run.Start() == 0, run.Output);
                var development = ReadElf(run.PathOf("Build/ExampleGame/unityLibrary/src/main/jniLibs/arm64-v8a/libunity.so"));
                Assert.Contains(".symtab", development);
                Assert.DoesNotContain(".debug_info", development);
            }
        }
    }
}
