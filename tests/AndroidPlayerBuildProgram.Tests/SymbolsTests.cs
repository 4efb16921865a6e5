/*
 * Checks which symbol files a build run collects under unityLibrary/symbols for each CreateSymbols
 * mode, how a user-supplied symbol is renamed, and when a symbols zip is written and reported in
 * the output JSON. Symbols sets the mode and one arm64-v8a user symbol before each start, and the
 * starts run in sequence on one ExampleRun so each one sees the previous outputs.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace AndroidPlayerBuildProgram.Tests
{
    public class SymbolsTests
    {
        const string kSymbols = "Build/ExampleGame/unityLibrary/symbols";

        /// <summary>
        /// Replaces the UserSymbols array on every call, so each start sees exactly one user
        /// symbol.
        /// </summary>
        static void Symbols(ExampleRun run, string createSymbols, string userSymbol)
        {
            run.Edit("AndroidPlayerBuildConfiguration", json =>
            {
                json["CreateSymbols"] = createSymbols;
                json["UserSymbols"] = new JsonArray(new JsonObject { ["AssetPath"] = userSymbol, ["ABI"] = "arm64-v8a" });
            });
        }

        [Fact]
        public void SymbolsAreCollectedAndZipped()
        {
            using (var run = new ExampleRun())
            {
                Il2CppTests.UseIl2Cpp(run, false);
                run.WriteFile("Assets/libgame.sym.so", "user\n");
                Symbols(run, "Public", "Assets/libgame.sym.so");
                Assert.True(run.Start() == 0, run.Output);
                // arm64-v8a has no libunity.so because the player folder lacks it, which is the
                // warning asserted below; the user's libgame.sym.so is stored as libgame.so.
                var files = new[] { "arm64-v8a/GameAssembly.so", "arm64-v8a/libgame.so", "arm64-v8a/libmain.so", "armeabi-v7a/GameAssembly.so", "armeabi-v7a/libmain.so", "armeabi-v7a/libunity.so" };
                Assert.Equal(files, run.FilesUnder(kSymbols));
                // Public mode picks the .sym.so variants, while Enabled mode below picks .dbg.so
                // and the debug GameAssembly.
                Assert.Equal("libmain.sym.so\n", run.Read($"{kSymbols}/arm64-v8a/libmain.so"));
                Assert.Equal("symbols\n", run.Read($"{kSymbols}/arm64-v8a/GameAssembly.so"));
                Assert.Equal("user\n", run.Read($"{kSymbols}/arm64-v8a/libgame.so"));
                Assert.Contains("warning: Failed to locate 'libunity.{.sym.so,.so}' symbol in ../AndroidPlayer/Variations/il2cpp/Release/Symbols/arm64-v8a", run.Output);
                using (var zip = ZipFile.OpenRead(run.PathOf("Build/ExampleGame-1.0-v7.symbols.zip")))
                    Assert.Equal(files, zip.Entries.Select(e => e.FullName).OrderBy(e => e));
                Assert.Contains("\"SymbolsPackage\": \"Build/ExampleGame-1.0-v7.symbols.zip\"", run.Read("data/AndroidPlayerBuildProgramOutput.json"));

                Symbols(run, "Enabled", "Assets/libgame.sym.so");
                Assert.True(run.Start() == 0, run.Output);
                Assert.Equal("libmain.dbg.so\n", run.Read($"{kSymbols}/arm64-v8a/libmain.so"));
                Assert.Equal("debug symbols\n", run.Read($"{kSymbols}/arm64-v8a/GameAssembly.so"));

                // Off: the earlier starts' symbols and zip are removed.
                Symbols(run, "Disabled", "Assets/libgame.sym.so");
                Assert.True(run.Start() == 0, run.Output);
                Assert.False(Directory.Exists(run.PathOf(kSymbols)));
                Assert.False(run.Exists("Build/ExampleGame-1.0-v7.symbols.zip"));

                // With CreateSymbols still Disabled, crash reporting alone brings the symbols
                // folder back, but no zip is written and SymbolsPackage is reported as null.
                run.Edit("PlayerBuildConfig", json => json["Services"]["EnableCrashReporting"] = true);
                Assert.True(run.Start() == 0, run.Output);
                Assert.Equal(files, run.FilesUnder(kSymbols));
                Assert.False(run.Exists("Build/ExampleGame-1.0-v7.symbols.zip"));
                Assert.Contains("\"SymbolsPackage\": null", run.Read("data/AndroidPlayerBuildProgramOutput.json"));
            }
        }

        [Fact]
        public void AUserSymbolThatIsNotASharedLibraryFailsTheStart()
        {
            using (var run = new ExampleRun())
            {
                // A user symbol that does not end in .so makes the start return 1 and name the
                // file.
                Symbols(run, "Public", "Assets/libgame.txt");
                Assert.Equal(1, run.Start());
                Assert.Contains("Unexpected symbol file extension: libgame.txt", run.Output);
            }
        }
    }
}
