// Stand-in for IL2CPP's platform build logic (a host program): it turns a compilation request
// into the IL2CPP command line.
using System.Collections.Generic;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class EnvironmentData
    {
    }

    public class PlatformBuildLogic
    {
        public virtual IEnumerable<string> IL2CPPCompileCppCommandLineFor(CompilationRequest request, SettingsForConversionAndCompilation settings)
        {
            yield return "--compile-cpp";
            yield return "--libil2cpp-static";
            yield return $"--platform={request.Platform}";
            yield return $"--architecture={request.Architecture}";
            yield return $"--configuration={request.Settings.Configuration}";
            yield return $"--outputpath={request.OutputPath}";
            yield return $"--baselib-directory={request.BaselibDirectory}";
            yield return $"--profiler-output-file={settings.OutputDirectory}/il2cpp_conv.traceevents";
            yield return $"--data-folder={settings.OutputDirectory}/data";
            foreach (var library in request.AdditionalLibraries)
                yield return $"--additional-libraries={library}";
        }
    }
}
