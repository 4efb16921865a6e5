using System.Collections.Generic;
using NiceIO;
using Unity.Android.Gradle;
using Unity.Android.Types;
using AndroidPlayerBuildProgram.Data;

namespace AndroidPlayerBuildProgram.Actions
{
    public class ActionGenerateProjectFiles
    {
        public class Arguments
        {
            public string ProjectPath;
            public AndroidArchitecture[] Architectures;
            public AndroidBuildSystem BuildSystem;
            public GradleProjectCreateInfo GradleProjectCreateInfo;
            public VisualStudioCreateInfo VisualStudioCreateInfo;
        }

        public static IEnumerable<NPath> Setup(Arguments arguments, IEnumerable<NPath> inputFiles)
        {
            return new NPath[0];
        }
    }
}
