// Stand-in for Bee's native program support: CPU architectures, toolchains and the result of a
// native build with its symbol files.
using System.Collections.Generic;
using Bee.Core;
using NiceIO;

namespace Bee.NativeProgramSupport
{
    public abstract class Architecture
    {
        public static readonly Architecture Armv7 = new ARMv7Architecture();
        public static readonly Architecture Arm64 = new Arm64Architecture();
        public static readonly Architecture x86 = new x86Architecture();
        public static readonly Architecture x64 = new x64Architecture();

        /// <summary>
        /// Equal to the IL2CPP architecture name of the matching Android device type.
        /// </summary>
        public abstract string DisplayName { get; }

        public override string ToString() => DisplayName;
    }

    public class ARMv7Architecture : Architecture
    {
        public override string DisplayName => "ARMv7";
    }

    public class Arm64Architecture : Architecture
    {
        public override string DisplayName => "ARM64";
    }

    public class x86Architecture : Architecture
    {
        public override string DisplayName => "x86";
    }

    public class x64Architecture : Architecture
    {
        public override string DisplayName => "x64";
    }

    public abstract class ToolChain
    {
        public abstract Architecture Architecture { get; }
    }

    public class FileSet
    {
        public FileSet(params NPath[] files)
        {
            Files = files;
        }

        public IEnumerable<NPath> Files { get; }
    }

    public class DeployedProgram
    {
        public DeployedProgram(NPath path)
        {
            Path = path;
        }

        public NPath Path { get; }
    }

    public class BuiltNativeProgram
    {
        public BuiltNativeProgram(NPath path, FileSet symbols, FileSet supportFiles)
        {
            Path = path;
            Symbols = symbols;
            SupportFiles = supportFiles;
        }

        public NPath Path { get; }
        public FileSet Symbols { get; }
        public FileSet SupportFiles { get; }

        public DeployedProgram DeployTo(NPath directory)
        {
            return new DeployedProgram(Backend.Current.SetupCopyFile(directory.Combine(Path.FileName), Path));
        }
    }
}
