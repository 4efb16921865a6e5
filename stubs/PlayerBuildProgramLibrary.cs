// Stand-in for the editor's player build program library: the generic player build flow that
// calls the platform's overrides, the feature checks, and file helpers on the backend. The managed
// code linker and the IL2CPP converter and compiler are host programs; here they are plain
// stand-ins that copy the assemblies, write the feature checklist and write placeholder output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text.Json;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Serialization;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data;

namespace PlayerBuildProgramLibrary
{
    public class OutputData
    {
        private readonly List<object> m_Objects = new List<object>();

        public void Add(object data) => m_Objects.Add(data);

        public void Write(string folder)
        {
            foreach (var data in m_Objects)
                File.WriteAllText(Path.Combine(folder, data.GetType().Name + ".json"), JsonSerializer.Serialize(data, data.GetType(), ObjectsFromDisk.Options));
        }
    }

    public class BuildProgramContext
    {
        public Backend Backend;
        public ObjectsFromDisk InputData;
        public OutputData OutputData = new OutputData();
    }

    public class Packages
    {
        private readonly Dictionary<string, string> m_Folders;

        public Packages(Dictionary<string, string> folders)
        {
            m_Folders = folders;
        }

        /// <summary>
        /// "Packages/&lt;name&gt;/rest" becomes "&lt;folder of name&gt;/rest"; any other path stays.
        /// </summary>
        public NPath Resolve(string path)
        {
            var parts = path.Replace('\\', '/').Split('/', 3);
            if (parts.Length > 1 && parts[0] == "Packages" && m_Folders.TryGetValue(parts[1], out var folder))
                return parts.Length == 3 ? new NPath(folder).Combine(parts[2]) : new NPath(folder);
            return path;
        }
    }

    public class Feature
    {
        public Feature(string name)
        {
            Name = name;
        }

        /// <summary>
        /// A type "Ns.Type", a namespace "Ns", or a member "Ns.Type::member".
        /// </summary>
        public string Name { get; }
    }

    public abstract class FeatureChecks
    {
        public abstract IEnumerable<Feature> Features { get; }
    }

    public class FeatureValidator
    {
        private readonly HashSet<string> m_Known;
        private readonly HashSet<string> m_Used;

        public FeatureValidator(IEnumerable<Feature> features, IEnumerable<NPath> checklistFiles)
        {
            m_Known = new HashSet<string>(features.Select(f => f.Name));
            m_Used = new HashSet<string>(checklistFiles.SelectMany(f => File.ReadAllLines(f.ToString())));
        }

        /// <summary>
        /// Whether the checked code uses the feature. A name that is not among the features
        /// throws, since the checklist could not have answered for it.
        /// </summary>
        public bool IsUsed(string featureName)
        {
            if (!m_Known.Contains(featureName))
                throw new Exception($"Feature '{featureName}' is not among the checked features");
            return m_Used.Contains(featureName);
        }
    }

    public class GeneratedFiles
    {
        public GeneratedFiles(NPath[] files)
        {
            ValuesWithoutCondition = files;
        }

        public IEnumerable<NPath> ValuesWithoutCondition { get; }
    }

    public class GeneratedCode
    {
        public GeneratedFiles Sources;
    }

    public class ConversionResult
    {
        public GeneratedCode GeneratedCode;
        public NPath[] DataFiles;
    }

    public class Il2CppSetup
    {
        public IL2CPPExeBuildProgramData Il2CppData;
        public PlatformBuildLogic BuildLogic;
        public ConversionResult ConversionResult;
    }

    public static class FilesHelper
    {
        public static NPath SetupCopyFile(NPath dst, NPath src) => Backend.Current.SetupCopyFile(dst, src);

        /// <summary>
        /// Copies the files that are in srcDir now, keeping their relative paths.
        /// </summary>
        public static IEnumerable<NPath> SetupCopyOfExistingFilesInDirectory(NPath dstDir, NPath srcDir, Func<NPath, bool> filter = null)
        {
            return srcDir.Files(true)
                .Where(f => filter == null || filter(f))
                .Select(f => SetupCopyFile(dstDir.Combine(f.RelativeTo(srcDir)), f))
                .ToArray();
        }

        /// <summary>
        /// Copies the files that actions already set up will write under srcDir.
        /// </summary>
        public static IEnumerable<NPath> SetupCopyOfGeneratedFilesInDirectory(NPath dstDir, NPath srcDir)
        {
            return Backend.Current.AllTargets
                .Where(f => f.IsChildOf(srcDir))
                .ToArray()
                .Select(f => SetupCopyFile(dstDir.Combine(f.RelativeTo(srcDir)), f))
                .ToArray();
        }
    }

    public abstract class PlayerBuildProgramBase : IDisposable
    {
        private const string kStaticLibraryExtension = ".a";

        protected readonly BuildProgramContext m_Context;
        protected readonly NPath m_Artifacts;
        protected readonly List<NPath> m_FeaturesCheckedList = new List<NPath>();
        private readonly string m_DataFolder;
        private NPath[] m_LinkedAssemblies;
        private NPath[] m_RegistrationFiles;
        private Il2CppSetup m_Il2CppSetup;

        /// <summary>
        /// args[0] holds the assembly search folders, args[1] the data folder with the input JSON.
        /// </summary>
        protected PlayerBuildProgramBase(string[] args)
        {
            if (args.Length < 2)
                throw new ArgumentException("Expected arguments: <assembly search folders> <data folder>");
            m_DataFolder = args[1];
            Backend.Current = new Backend();
            m_Context = new BuildProgramContext { Backend = Backend.Current, InputData = new ObjectsFromDisk(m_DataFolder) };
            PlayerBuildConfig = m_Context.InputData.Get<PlayerBuildConfig>();
            m_Artifacts = new NPath("Library/Bee/artifacts").Combine(ArtifactsSubFolderName);
        }

        public PlayerBuildConfig PlayerBuildConfig { get; }
        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;
        protected Packages Packages => new Packages(PlayerBuildConfig.PackageFolders);
        protected EditorConfig EditorConfig => m_Context.InputData.Get<EditorConfig>();
        protected NPath LinkerOutput => m_Artifacts.Combine("ManagedStripped");
        protected NPath Il2CppOutput => m_Artifacts.Combine("il2cppOutput");
        private NPath StagingManaged => new NPath(PlayerBuildConfig.StagingArea).Combine("Data", "Managed");

        protected abstract Architecture[] Architectures { get; }
        protected abstract NPath BurstPluginSourcePath { get; }
        protected abstract NPath BurstPluginDestinationPath { get; }
        protected abstract string ArtifactsSubFolderName { get; }
        protected abstract NPath PlayerDataDir { get; }
        protected abstract NPath PlayerPluginsDir { get; }
        protected abstract FeatureChecks FeatureChecks { get; }
        protected abstract Architecture ParseArchitecture(string architectureName);
        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        protected abstract string GameAssemblyName { get; }
        protected abstract NPath PlayerLibDir { get; }
        protected abstract NPath PlayerIl2CppDataDir { get; }
        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);
        protected abstract string Il2CppPlatformName { get; }
        protected abstract NPath PlayerBackupDir { get; }
        protected abstract bool SupportsEngineStripping { get; }
        protected abstract bool AddEngineStrippingSourcesToIl2CppOutput { get; }
        protected abstract bool SupportsStaticLibraryPlugins { get; }
        protected abstract bool Il2CppLibrariesAllowed { get; }
        protected abstract NPath BaseLibDir { get; }
        protected abstract ToolChain GetIl2CppToolChain(PlatformBuildLogic platform, Architecture architecture, NPath toolChainPath, NPath sysrootPath);
        protected abstract IEnumerable<NPath> SetupPostProcessingAndDeploymentOfIl2CppPrograms(IReadOnlyDictionary<ToolChain, BuiltNativeProgram> builtNativePrograms, NPath deployDirectory);
        protected abstract IEnumerable<NPath> SetupCopyIl2CppLibraries(NPath il2CppOutputPath);
        protected abstract string[] GetPlatformLinkXmls();

        public static void EmitWarning(string message)
        {
            Console.WriteLine($"warning: {message}");
        }

        /// <summary>
        /// Sets up the whole build, runs the actions that make what it asks for, then writes the output data.
        /// </summary>
        public void RunBuildProgram()
        {
            Backend.Current.Run(SetupPlayerBuild().ToArray(), new NPath("Library/Bee/MadeFiles.txt"));
            CreateOutputData();
            m_Context.OutputData.Write(m_DataFolder);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The generic flow: data files, plugins, burst libraries, the managed linker and its
        /// feature checklist, then the managed assemblies (Mono) or IL2CPP when not exporting.
        /// </summary>
        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            var nodes = new List<NPath>();
            var dataDir = new NPath(PlayerBuildConfig.StagingArea).Combine("Data");
            foreach (var file in dataDir.Files(true).Where(f => !f.IsChildOf(StagingManaged)))
                nodes.AddRange(SetupPlayerDataFile(file.RelativeTo(dataDir), file));

            var plugins = m_Context.InputData.Get<PluginsData>().Plugins;
            foreach (var plugin in plugins)
                nodes.AddRange(SetupCopyPlugin(plugin.AssetPath, PlayerPluginsDir.Combine(plugin.DestinationPath), plugin));

            foreach (var file in BurstPluginSourcePath.Files(true))
                nodes.Add(FilesHelper.SetupCopyFile(BurstPluginDestinationPath.Combine(file.RelativeTo(BurstPluginSourcePath)), file));

            var linked = SetupManagedLinker();
            if (!PlayerBuildConfig.UseIl2Cpp)
            {
                foreach (var assembly in linked)
                    nodes.AddRange(SetupPlayerDataFile($"Managed/{assembly.FileName}", assembly));
            }
            else if (!PlayerBuildConfig.GenerateIdeProject)
            {
                nodes.AddRange(SetupIl2CppPlayer(plugins));
            }
            return nodes;
        }

        public virtual void CreateOutputData()
        {
        }

        protected virtual IEnumerable<NPath> SetupPlayerDataFile(NPath dataRelativePath, NPath srcFile)
        {
            yield return FilesHelper.SetupCopyFile(PlayerDataDir.Combine(dataRelativePath), srcFile);
        }

        /// <summary>
        /// A plugin folder is copied file by file; a plugin file goes to pluginDest.
        /// </summary>
        protected virtual IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin = null)
        {
            if (Directory.Exists(pluginPath.ToString()))
                return FilesHelper.SetupCopyOfExistingFilesInDirectory(pluginDest, pluginPath);
            return new[] { FilesHelper.SetupCopyFile(pluginDest, pluginPath) };
        }

        /// <summary>
        /// The managed code linker stand-in: it keeps every staging assembly as it is, and writes
        /// the checklist of the features that their metadata names.
        /// </summary>
        private NPath[] SetupManagedLinker()
        {
            var assemblies = StagingManaged.Files("*.dll", false).ToArray();
            m_LinkedAssemblies = assemblies.Select(a => LinkerOutput.Combine(a.FileName)).ToArray();
            var checklist = m_Artifacts.Combine("FeatureCheckList.txt");
            var features = FeatureChecks.Features.Select(f => f.Name).ToArray();
            var linkXmls = GetPlatformLinkXmls().ToNPaths();
            Backend.Current.AddAction("Managed code linker", m_LinkedAssemblies.Append(checklist).ToArray(), assemblies.Concat(linkXmls).ToArray(), () =>
            {
                var named = new HashSet<string>();
                foreach (var assembly in assemblies)
                {
                    NamesInMetadata(assembly, named);
                    LinkerOutput.Combine(assembly.FileName).EnsureParentDirectoryExists();
                    File.Copy(assembly.ToString(), LinkerOutput.Combine(assembly.FileName).ToString(), true);
                }
                checklist.WriteAllText(string.Join("\n", features.Where(named.Contains)) + "\n");
            });
            m_FeaturesCheckedList.Add(checklist);
            return m_LinkedAssemblies;
        }

        /// <summary>
        /// Adds the namespaces, types ("Ns.Type") and members ("Ns.Type::member") that an
        /// assembly defines or references.
        /// </summary>
        private static void NamesInMetadata(NPath assembly, HashSet<string> names)
        {
            using (var stream = File.OpenRead(assembly.ToString()))
            using (var pe = new PEReader(stream))
            {
                var reader = pe.GetMetadataReader();
                string TypeName(StringHandle ns, StringHandle name)
                {
                    var space = reader.GetString(ns);
                    names.Add(space);
                    var full = space.Length == 0 ? reader.GetString(name) : space + "." + reader.GetString(name);
                    names.Add(full);
                    return full;
                }
                foreach (var handle in reader.TypeDefinitions)
                {
                    var type = reader.GetTypeDefinition(handle);
                    var full = TypeName(type.Namespace, type.Name);
                    foreach (var method in type.GetMethods())
                        names.Add(full + "::" + reader.GetString(reader.GetMethodDefinition(method).Name));
                }
                foreach (var handle in reader.TypeReferences)
                {
                    var type = reader.GetTypeReference(handle);
                    TypeName(type.Namespace, type.Name);
                }
                foreach (var handle in reader.MemberReferences)
                {
                    var member = reader.GetMemberReference(handle);
                    if (member.Parent.Kind == HandleKind.TypeReference)
                    {
                        var type = reader.GetTypeReference((TypeReferenceHandle)member.Parent);
                        names.Add(TypeName(type.Namespace, type.Name) + "::" + reader.GetString(member.Name));
                    }
                }
            }
        }

        /// <summary>
        /// One registration source a kind, naming the assemblies the linker kept. Set up once;
        /// later calls return the same files.
        /// </summary>
        protected IEnumerable<NPath> SetupRegistrationFilesForCodeStripping()
        {
            if (m_RegistrationFiles != null)
                return m_RegistrationFiles;
            var kept = string.Concat(m_LinkedAssemblies.Select(a => $"// {a.FileName}\n"));
            // Both functions get empty bodies in this stub. The registration files that Unity
            // generates fill RegisterAllClasses and RegisterAllStrippedInternalCalls with the
            // engine classes and internal calls that survive stripping.
            m_RegistrationFiles = new[]
            {
                TextFile.Setup(m_Artifacts.Combine("UnityClassRegistration.cpp"), kept + "void RegisterAllClasses()\n{\n}\n"),
                TextFile.Setup(m_Artifacts.Combine("UnityICallRegistration.cpp"), kept + "void RegisterAllStrippedInternalCalls()\n{\n}\n")
            };
            return m_RegistrationFiles;
        }

        /// <summary>
        /// The IL2CPP converter stand-in: one generated source a linked assembly and a metadata
        /// file, set up once.
        /// </summary>
        protected Il2CppSetup SetupIl2Cpp(string gameAssemblyName)
        {
            if (m_Il2CppSetup != null)
                return m_Il2CppSetup;
            var sources = m_LinkedAssemblies.Select(a => Il2CppOutput.Combine("cpp", a.FileNameWithoutExtension + ".cpp")).ToArray();
            var metadata = Il2CppOutput.Combine("data", "Metadata", "global-metadata.dat");
            Backend.Current.AddAction("IL2CPP conversion", sources.Append(metadata).ToArray(), m_LinkedAssemblies, () =>
            {
                foreach (var source in sources)
                    source.WriteAllText($"// Converted from {source.FileNameWithoutExtension}.dll\n");
                metadata.WriteAllText(string.Join("\n", m_LinkedAssemblies.Select(a => a.FileName)) + "\n");
            });
            m_Il2CppSetup = new Il2CppSetup
            {
                Il2CppData = Il2CppDataFor(Il2CppOutput.Combine("build", gameAssemblyName), Architectures.First()),
                BuildLogic = MakePlatformBuildLogic(new EnvironmentData()),
                ConversionResult = new ConversionResult
                {
                    GeneratedCode = new GeneratedCode { Sources = new GeneratedFiles(sources) },
                    DataFiles = new[] { metadata }
                }
            };
            return m_Il2CppSetup;
        }

        protected virtual IL2CPPExeBuildProgramData Il2CppDataFor(NPath libraryOutputFile, Architecture architecture)
        {
            return new IL2CPPExeBuildProgramData
            {
                CompilationRequest = new CompilationRequest
                {
                    Settings = new CompilationSettings { Configuration = PlayerBuildConfig.Development ? BuildConfiguration.Debug : BuildConfiguration.Release },
                    Architecture = architecture.DisplayName,
                    Platform = Il2CppPlatformName,
                    OutputPath = libraryOutputFile.ToString(),
                    BaselibDirectory = BaseLibDir.ToString()
                },
                SettingsForConversionAndCompilation = new SettingsForConversionAndCompilation { OutputDirectory = Il2CppOutput.ToString() }
            };
        }

        /// <summary>
        /// Conversion, then one native build an architecture (the compiler stand-in writes the
        /// library with its command line, and its .sym.so and .dbg.so), deployment, and the data.
        /// </summary>
        private IEnumerable<NPath> SetupIl2CppPlayer(Plugin[] plugins)
        {
            var setup = SetupIl2Cpp(GameAssemblyName);
            var sources = setup.ConversionResult.GeneratedCode.Sources.ValuesWithoutCondition.ToArray();
            var builtNativePrograms = new Dictionary<ToolChain, BuiltNativeProgram>();
            foreach (var architecture in Architectures)
            {
                var toolChain = GetIl2CppToolChain(setup.BuildLogic, architecture, null, null);
                var library = m_Artifacts.Combine("il2cpp", architecture.DisplayName, $"GameAssembly{GeneratedCodeLibraryExtension}");
                var data = Il2CppDataFor(library, architecture);
                // The copies of this architecture's static library plugins are linked in.
                var staticPlugins = plugins
                    .Where(p => SupportsStaticLibraryPlugins && new NPath(p.AssetPath).HasExtension(kStaticLibraryExtension) && ParseArchitecture(p.Architecture) == architecture)
                    .Select(p => PlayerPluginsDir.Combine(p.DestinationPath))
                    .ToArray();
                data.CompilationRequest.AdditionalLibraries = staticPlugins.Select(p => p.ToString()).ToArray();
                var commandLine = string.Join("\n", setup.BuildLogic.IL2CPPCompileCppCommandLineFor(data.CompilationRequest, data.SettingsForConversionAndCompilation));
                var sym = library.Parent.Combine("GameAssembly.sym.so");
                var dbg = library.Parent.Combine("GameAssembly.dbg.so");
                Backend.Current.AddAction($"IL2CPP build {architecture.DisplayName}", new[] { library, sym, dbg }, sources.Concat(staticPlugins).ToArray(), () =>
                {
                    library.WriteAllText(commandLine + "\n");
                    sym.WriteAllText("symbols\n");
                    dbg.WriteAllText("debug symbols\n");
                });
                builtNativePrograms[toolChain] = new BuiltNativeProgram(library, new FileSet(dbg, sym), new FileSet());
            }

            var deployDirectory = m_Artifacts.Combine("il2cppDeploy");
            var nodes = SetupPostProcessingAndDeploymentOfIl2CppPrograms(builtNativePrograms, deployDirectory).ToList();
            nodes.AddRange(SetupCopyIl2CppLibraries(deployDirectory));
            foreach (var file in setup.ConversionResult.DataFiles)
                nodes.AddRange(SetupPlayerDataFile(PlayerIl2CppDataDir.Combine(file.RelativeTo(Il2CppOutput.Combine("data"))), file));
            return nodes;
        }

        /// <summary>
        /// Copies each named folder of the IL2CPP installation to destination/IL2CPP.
        /// </summary>
        protected IEnumerable<NPath> SetupCopyIl2CppContentsForIDEProject(NPath destination, params string[] subdirectories)
        {
            return subdirectories
                .SelectMany(d => FilesHelper.SetupCopyOfExistingFilesInDirectory(destination.Combine("IL2CPP", d), new NPath(EditorConfig.Il2CppDir).Combine(d)))
                .ToArray();
        }
    }
}
