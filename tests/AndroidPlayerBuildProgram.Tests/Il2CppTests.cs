/*
 * Checks IL2CPP builds in two forms: an APK build, where libil2cpp.so is produced per ABI, and an
 * export, where the IL2CPP call is written into build.gradle for Gradle to run. UseIl2Cpp switches
 * both input files to IL2CPP and puts a real assembly in the staging area. AddPlugins writes
 * plugin files and lists them in PluginsData. The tests then read the produced files, whose text
 * records the arguments they were made with, and the generated build.gradle.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace AndroidPlayerBuildProgram.Tests
{
    public class Il2CppTests
    {
        /// <summary>
        /// Source set of the library module and the base of the jniLibs, jniStaticLibs and assets
        /// paths.
        /// </summary>
        const string kMain = "Build/ExampleGame/unityLibrary/src/main";

        /// <summary>
        /// IL2CPP input, with a real assembly (this one) in the staging area for the linker.
        /// </summary>
        internal static void UseIl2Cpp(ExampleRun run, bool export)
        {
            // GenerateIdeProject picks an export when true and an APK build when false.
            run.Edit("PlayerBuildConfig", json =>
            {
                json["UseIl2Cpp"] = true;
                json["GenerateIdeProject"] = export;
            });
            run.Edit("AndroidPlayerBuildConfiguration", json => json["ScriptingImplementation"] = "IL2CPP");
            Directory.CreateDirectory(run.PathOf("Temp/StagingArea/Data/Managed"));
            // This test assembly is copied in as Game.dll so the linker gets a loadable assembly;
            // global-metadata.dat later names it.
            File.Copy(typeof(Il2CppTests).Assembly.Location, run.PathOf("Temp/StagingArea/Data/Managed/Game.dll"));
        }

        static void AddPlugins(ExampleRun run, params (string Name, string Architecture)[] added)
        {
            // The whole Plugins list is replaced, so each call leaves only the plugins passed to
            // it.
            var plugins = new JsonArray();
            foreach (var (name, architecture) in added)
            {
                // The content is just the ar archive header, enough to give a file that looks like
                // a static library.
                run.WriteFile($"Assets/Plugins/{name}", "!<arch>\n");
                plugins.Add(new JsonObject { ["AssetPath"] = $"Assets/Plugins/{name}", ["DestinationPath"] = $"unityLibrary/libs/{name}", ["Architecture"] = architecture });
            }
            run.Edit("PluginsData", json => json["Plugins"] = plugins);
        }

        [Fact]
        public void ApkBuildsLibIl2CppForEachAbi()
        {
            using (var run = new ExampleRun())
            {
                UseIl2Cpp(run, false);
                // The two ARM64 plugins, one .so and one .a, show that only the .a reaches the
                // linker.
                AddPlugins(run, ("libn32.a", "ARMv7"), ("libn64.so", "ARM64"), ("libn64.a", "ARM64"));
                Assert.True(run.Start() == 0, run.Output);
                foreach (var (abi, architecture, plugin) in new[] { ("armeabi-v7a", "ARMv7", "libn32.a"), ("arm64-v8a", "ARM64", "libn64.a") })
                {
                    var library = run.Read($"{kMain}/jniLibs/{abi}/libil2cpp.so");
                    Assert.Contains($"--architecture={architecture}\n", library);
                    // Only the architecture's own static library plugin is linked in.
                    Assert.Equal(new[] { $"--additional-libraries=Build/ExampleGame/unityLibrary/libs/{plugin}" }, library.Split('\n').Where(l => l.StartsWith("--additional-libraries=")));
                    // IL2CPP replaces the Mono runtime library in each ABI folder.
                    Assert.False(run.Exists($"{kMain}/jniLibs/{abi}/libmonobdwgc-2.0.so"));
                }
                // The metadata file names the converted assembly, here just Game.dll.
                Assert.Equal("Game.dll\n", run.Read($"{kMain}/assets/bin/Data/Managed/Metadata/global-metadata.dat"));
            }
        }

        [Fact]
        public void ExportHoldsTheIl2CppProject()
        {
            using (var run = new ExampleRun())
            {
                UseIl2Cpp(run, true);
                AddPlugins(run, ("libfoo32.a", "ARMv7"), ("libfoo64.a", "ARM64"));
                Assert.True(run.Start() == 0, run.Output);
                var gradle = run.Read("Build/ExampleGame/unityLibrary/build.gradle");
                // In an export, the IL2CPP call is written into build.gradle with architecture,
                // configuration and NDK path filled in at Gradle time.
                Assert.Contains("\"--architecture=\" + architecture,", gradle);
                Assert.Contains("\"--configuration=\" + configuration,", gradle);
                Assert.Contains("workingDir + \"/src/main/jniLibs/\" + abi + \"/libil2cpp.so\"", gradle);
                Assert.Contains("\"--tool-chain-path=\" + android.ndkDirectory", gradle);
                // Each ABI entry lists only the static libraries for its own architecture.
                Assert.Contains("[abi: 'armeabi-v7a', architecture: 'ARMv7', staticLibraries: ['libfoo32.a']]", gradle);
                Assert.Contains("[abi: 'arm64-v8a', architecture: 'ARM64', staticLibraries: ['libfoo64.a']]", gradle);
                var project = $"{kMain}/Il2CppOutputProject";
                Assert.Equal("// Converted from Game.dll\n", run.Read($"{project}/Source/il2cppOutput/Game.cpp"));
                // FilesUnder sorts ordinally, so the IL2CPP folder layout must be listed in this
                // order.
                Assert.Equal(new[] { "build/deploy/il2cpp", "external/README", "il2cpp_root", "libil2cpp/il2cpp-config.h", "libmono/mono-config.h" }, run.FilesUnder($"{project}/IL2CPP"));
                Assert.True(run.Exists($"{kMain}/assets/bin/Data/Managed/Metadata/global-metadata.dat"));
                // baselib.a is placed per ABI under jniStaticLibs for Gradle to link.
                Assert.Equal("!<arch>\n", run.Read($"{kMain}/jniStaticLibs/armeabi-v7a/baselib.a"));
                Assert.True(run.Exists($"{kMain}/jniStaticLibs/arm64-v8a/baselib.a"));
                // No libil2cpp.so is built during an export.
                Assert.False(run.Exists($"{kMain}/jniLibs/arm64-v8a/libil2cpp.so"));
            }
        }

        [Fact]
        public void Armv9ExportFailsOnTwoArchitecturesAndKeepsTheDeviceAbiOnOne()
        {
            using (var run = new ExampleRun())
            {
                UseIl2Cpp(run, true);
                run.Edit("AndroidPlayerBuildConfiguration", json => json["EnableArmv9SecurityFeatures"] = true);
                // With the example's two architectures and ARMv9 security on, the
                // branch-protection flag cannot apply to both, so the start exits with 1.
                Assert.Equal(1, run.Start());
                Assert.Contains("IL2CPP Command Line argument \"--compiler-flags=-mbranch-protection=standard\" was not used for all architectures", run.Output);

                // Gradle looks for baselib.a under the device ABI.
                run.Edit("AndroidPlayerBuildConfiguration", json => json["Architectures"] = new JsonArray("ARM64"));
                // With ARM64 alone the start succeeds, and baselib.a sits only under arm64-v8a.
                Assert.True(run.Start() == 0, run.Output);
                Assert.Equal(new[] { "arm64-v8a/baselib.a" }, run.FilesUnder($"{kMain}/jniStaticLibs"));
            }
        }
    }
}
