// Stand-in for the data that drives the IL2CPP converter and compiler (a host program).
using Unity.IL2CPP.Api;

namespace Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data
{
    public class IL2CPPExeBuildProgramData
    {
        public CompilationRequest CompilationRequest { get; set; }
        public SettingsForConversionAndCompilation SettingsForConversionAndCompilation { get; set; }
    }

    public class CompilationRequest
    {
        public CompilationSettings Settings { get; set; }
        public string Architecture { get; set; }
        public string[] AdditionalLibraries { get; set; } = new string[0];
        public string Platform { get; set; }
        public string OutputPath { get; set; }
        public string BaselibDirectory { get; set; }
    }

    public class CompilationSettings
    {
        public bool EnableArmPacBti { get; set; }
        public BuildConfiguration Configuration { get; set; }
    }

    public class SettingsForConversionAndCompilation
    {
        /// <summary>
        /// The converter's output folder, with its "cpp" and "data" folders.
        /// </summary>
        public string OutputDirectory { get; set; }
    }
}
