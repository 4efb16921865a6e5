/*
 * Generates the Gradle project's build files. Setup registers one build action whose outputs are
 * the paths that Files lists, and Run later rebuilds the same list and writes each entry by
 * calling its contents function. Files works out the shared values once and the contents functions
 * close over them: the project root, the ABIs, the asset packs, the Android libraries and the
 * ProGuard file names. After the fixed set of files it appends a build.gradle for each library
 * that has none of its own and for each asset pack that asks for one. Il2Cpp gives the text for
 * the library's IL2CPP placeholder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Bee.Core;
using NiceIO;
using Unity.Android.Gradle;
using Unity.Android.Types;
using AndroidPlayerBuildProgram.Data;

namespace AndroidPlayerBuildProgram.Actions
{
    /// <summary>
    /// Writes the Gradle project's build files from the templates, filling their **NAME**
    /// placeholders from the create info.
    /// </summary>
    public class ActionGenerateProjectFiles
    {
        /// <summary>
        /// VisualStudioCreateInfo is read only when BuildSystem is VisualStudio, so it may be left
        /// null for other build systems.
        /// </summary>
        public class Arguments
        {
            public string ProjectPath;
            public AndroidArchitecture[] Architectures;
            public AndroidBuildSystem BuildSystem;
            public GradleProjectCreateInfo GradleProjectCreateInfo;
            public VisualStudioCreateInfo VisualStudioCreateInfo;
        }

        /// <summary>
        /// This name is used twice: as the file written into the library folder and as the first
        /// entry of PROGUARDFILES. Both must stay the same.
        /// </summary>
        const string kUnityProguardFile = "proguard-unity.txt";

        public static IEnumerable<NPath> Setup(Arguments arguments, IEnumerable<NPath> inputFiles)
        {
            // Run calls Files again with the same arguments, so the paths it writes are exactly
            // the outputs declared here.
            var outputs = Files(arguments).Select(f => f.Path).ToArray();
            Backend.Current.AddCSharpAction("Generate Gradle Project Files", outputs, inputFiles.ToArray(), Run, arguments);
            return outputs;
        }

        public static void Run(CSharpActionContext context, Arguments arguments)
        {
            foreach (var file in Files(arguments))
                file.Path.WriteAllText(file.Contents());
        }

        /// <summary>
        /// Resolves a possibly relative path against the current folder, so the generated Gradle
        /// files point to the same place whatever folder they are in.
        /// </summary>
        static string Full(string path) => path.ToNPath().MakeAbsolute().ToString();

        /// <summary>
        /// Joins the values as Groovy string literals. For example, arm64-v8a and armeabi-v7a give
        /// 'arm64-v8a', 'armeabi-v7a'. An empty sequence gives an empty string.
        /// </summary>
        static string Quoted(IEnumerable<string> values) => string.Join(", ", values.Select(v => $"'{v}'"));

        /// <summary>
        /// Reads the template and replaces each **NAME** in turn, each on the text left by the
        /// earlier ones. Placeholders without a pair stay in the text as they are. With no pairs,
        /// the template is copied unchanged.
        /// </summary>
        static string Fill(string template, params (string Name, string Value)[] values)
            => values.Aggregate(template.ToNPath().ReadAllText(), (text, v) => text.Replace($"**{v.Name}**", v.Value));

        /// <summary>
        /// Each file the action writes, with its contents made only when asked, so that Setup can
        /// list the outputs before the templates are read.
        /// </summary>
        static List<(NPath Path, Func<string> Contents)> Files(Arguments arguments)
        {
            var info = arguments.GradleProjectCreateInfo;
            var project = arguments.ProjectPath.ToNPath();
            // For Visual Studio, the Gradle project sits in a subfolder of ProjectPath, and every
            // output below is placed under that subfolder.
            if (arguments.BuildSystem == AndroidBuildSystem.VisualStudio)
                project = project.Combine(arguments.VisualStudioCreateInfo.GradleProjectRelativePath);
            var abis = AndroidTargetDeviceType.GetTargetDeviceTypes(arguments.Architectures).Select(t => t.ABI).ToArray();
            // A null pack list counts as none. Then settings.gradle includes no packs, the
            // launcher gets no assetPacks line, and no pack build files are written.
            var packs = info.AssetPacks ?? new AndroidAssetPack[0];
            // A library without its own build.gradle gets one in the Gradle project that points at its folder.
            var libraries = info.AndroidLibraries.Select(l => (Name: l.ToNPath().FileName, Path: Full(l), Own: File.Exists(Path.Combine(l, "build.gradle")))).ToArray();
            // Only the file name of the user file is kept. For example, a user path of
            // Assets/Plugins/proguard-user.txt gives 'proguard-unity.txt', 'proguard-user.txt'.
            var proguardFiles = new[] { kUnityProguardFile }.Concat(string.IsNullOrEmpty(info.ProguardUserPath) ? new string[0] : new[] { info.ProguardUserPath.ToNPath().FileName });
            // The braces are doubled because this is an interpolated string. The launcher gets
            // this block only when BuildApkPerCpuArchitecture is set.
            var splits = $"    splits {{\n        abi {{\n            enable true\n            reset()\n            include {Quoted(abis)}\n            universalApk false\n        }}\n    }}\n";

            var files = new List<(NPath Path, Func<string> Contents)>
            {
                (project.Combine("build.gradle"), () => Fill(info.BaseProjectTemplatePath)),
                (project.Combine("gradle.properties"), () => Fill(info.GradlePropertiesTemplatePath)),
                (project.Combine("settings.gradle"), () => Fill(info.SettingsTemplatePath, ("INCLUDES", string.Concat(
                    libraries.Select(l => $"include ':{l.Name}'\n" + (l.Own ? $"project(':{l.Name}').projectDir = file('{l.Path}')\n" : ""))
                        .Concat(packs.Select(p => $"include ':{p.Name}'\n")))))),
                (project.Combine("local.properties"), () => $"sdk.dir={info.AndroidSDKPath.Replace('\\', '/')}\nndk.dir={info.AndroidNDKPath.Replace('\\', '/')}\n"),
                (project.Combine(AndroidProjectGradle.LibraryName, "build.gradle"), () => Fill(info.UnityLibraryTemplatePath,
                    ("DEPENDENCIES", string.Concat(libraries.Select(l => $"    implementation project(':{l.Name}')\n")
                        .Concat(info.AARFiles.Select(a => $"    implementation files('{Full(a)}')\n")))),
                    ("ABIFILTERS", Quoted(abis)),
                    ("PROGUARDFILES", Quoted(proguardFiles)),
                    ("NOCOMPRESS", Quoted(AndroidProjectGradle.BuiltinNoCompress.Concat(info.NoCompressOptions.FileExtensions).Concat(info.NoCompressOptions.RelativeFilePaths))),
                    ("JAVASOURCES", Quoted(info.JavaSourcePaths.Select(p => Full(p.Path)))),
                    ("KOTLINSOURCES", Quoted(info.KotlinSourcePaths.Select(p => Full(p.Path)))),
                    ("IL2CPP", Il2Cpp(info)))),
                (project.Combine(AndroidProjectGradle.LibraryName, kUnityProguardFile), () => Fill(info.UnityProguardTemplatePath)),
                (project.Combine(AndroidProjectGradle.LauncherName, "build.gradle"), () => Fill(info.LauncherTemplatePath,
                    ("APPLICATIONID", info.PackageName),
                    ("VERSIONCODE", info.VersionCode.ToString()),
                    ("VERSIONNAME", info.VersionName),
                    ("ASSETPACKS", packs.Length == 0 ? "" : $"    assetPacks = [{Quoted(packs.Select(p => ":" + p.Name))}]\n"),
                    ("SPLITS", info.BuildApkPerCpuArchitecture ? splits : "")))
            };
            // A library's name is the last folder of its path. Two libraries whose folders share a
            // name therefore target the same build.gradle and the same include.
            foreach (var library in libraries.Where(l => !l.Own))
                files.Add((project.Combine(library.Name, "build.gradle"), () => Fill(info.GradleLibraryTemplatePath, ("LIBRARYPATH", library.Path))));
            foreach (var pack in packs.Where(p => p.CreateGradleFile))
            {
                // The regex inserts a hyphen before each capital letter except the first, and then
                // the result is lowercased. For example, FastFollow becomes fast-follow and
                // InstallTime becomes install-time.
                var deliveryType = Regex.Replace(pack.DeliveryType.ToString(), "(?<!^)[A-Z]", "-$0").ToLowerInvariant();
                // Packs without CreateGradleFile are still included in settings.gradle and
                // assetPacks; they just get no generated build.gradle here.
                files.Add((project.Combine(pack.Name, "build.gradle"), () => $"apply plugin: 'com.android.asset-pack'\n\nassetPack {{\n    packName = '{pack.Name}'\n    dynamicDelivery {{\n        deliveryType = '{deliveryType}'\n    }}\n}}\n"));
            }
            return files;
        }

        /// <summary>
        /// The IL2CPP arguments are already Gradle expressions of abi, architecture, configuration
        /// and workingDir; each ABI's static libraries are passed from jniStaticLibs/&lt;abi&gt;.
        /// </summary>
        static string Il2Cpp(GradleProjectCreateInfo info)
        {
            var il2cpp = info.IL2CppConfiguration;
            // Without an IL2CPP configuration, the IL2CPP placeholder becomes empty and no
            // buildIl2Cpp task is added.
            if (il2cpp == null)
                return "";
            // Each entry's architecture is mapped to its device type. That gives both the ABI
            // folder name and the IL2CPP architecture name for the Groovy map.
            var abis = il2cpp.ABI.Select(a => (Type: AndroidTargetDeviceType.GetTargetDeviceTypes(new[] { a.Architecture })[0], a.StaticLibraries))
                .Select(a => $"    [abi: '{a.Type.ABI}', architecture: '{a.Type.Il2CppArchitecture}', staticLibraries: [{Quoted(a.StaticLibraries)}]],\n");
            // The binary path is inserted as an expression, not a quoted string. The task adds it
            // to the project folder, so the path is taken relative to that folder.
            var extension = info.HostPlatform == AndroidHostPlatform.Windows ? " + '.exe'" : "";
            // The generated task runs the IL2CPP binary once per ABI, in list order. preBuild
            // depends on it, so it runs before every Gradle build of the library.
            return $@"
def il2cppArguments(String abi, String architecture, String configuration, String workingDir) {{
    return [
{string.Concat(il2cpp.IL2CppCommandLineArguments.Select(a => $"        {a},\n"))}    ]
}}

ext.il2cppConfiguration = '{il2cpp.Name}'
ext.il2cppBinary = {il2cpp.IL2CppBinaryPathWithoutExtension}{extension}
ext.il2cppAbis = [
{string.Concat(abis)}]

task buildIl2Cpp {{
    doLast {{
        def workingDir = projectDir.toString()
        il2cppAbis.each {{ a ->
            exec {{
                executable workingDir + il2cppBinary
                args il2cppArguments(a.abi, a.architecture, il2cppConfiguration, workingDir) + a.staticLibraries.collect {{ '--additional-libraries=' + workingDir + '/src/main/jniStaticLibs/' + a.abi + '/' + it }}
            }}
        }}
    }}
}}
preBuild.dependsOn buildIl2Cpp
";
        }
    }
}
