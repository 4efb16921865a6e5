// Stand-in for IL2CPP's Android build logic (a host program).
using System.Collections.Generic;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data;

namespace Unity.IL2CPP.Bee.BuildLogic.Android
{
    public class AndroidBuildLogic : PlatformBuildLogic
    {
        public AndroidBuildLogic(EnvironmentData data, bool enableArmPacBti)
        {
            Data = data;
            EnableArmPacBti = enableArmPacBti;
        }

        public EnvironmentData Data { get; }
        public bool EnableArmPacBti { get; }

        /// <summary>
        /// Pointer authentication and branch targets exist on ARM64 only, so that architecture
        /// alone gets their compiler flag.
        /// </summary>
        public override IEnumerable<string> IL2CPPCompileCppCommandLineFor(CompilationRequest request, SettingsForConversionAndCompilation settings)
        {
            foreach (var argument in base.IL2CPPCompileCppCommandLineFor(request, settings))
                yield return argument;
            if (request.Settings.EnableArmPacBti && request.Architecture == "ARM64")
                yield return "--compiler-flags=-mbranch-protection=standard";
        }
    }
}
