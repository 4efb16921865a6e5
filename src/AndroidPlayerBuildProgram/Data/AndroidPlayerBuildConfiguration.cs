/*
 * Plain data for the build. ActionGenerateProjectFiles reads VisualStudioCreateInfo's
 * GradleProjectRelativePath only for the VisualStudio build system, to place the Gradle project in
 * a subfolder.
 */
using Unity.Android.Gradle;
using Unity.Android.Types;

namespace AndroidPlayerBuildProgram.Data
{
    public class VisualStudioCreateInfo
    {
        public string GradleProjectRelativePath;
        public string GradleTemplates;
    }

    public class UserSymbol
    {
        public string AssetPath;
        public string ABI;
    }

    public class AndroidPlayerBuildConfiguration
    {
        public AndroidArchitecture[] Architectures;
        public AndroidScriptingImplementation ScriptingImplementation;
        public AndroidBuildType BuildType;
        public AndroidBuildSystem BuildSystem;
        public VisualStudioCreateInfo VisualStudioCreateInfo;
        public bool EnableArmv9SecurityFeatures;
        public AndroidGradleResourcesInformation GradleResourcesInformation;
        public GradleProjectCreateInfo GradleProjectCreateInfo;
        public AndroidApplicationSplitMode ApplicationSplitMode;
        public string[] CustomAssetPacks;
        public bool PatchPackage;
        /// <summary>
        /// Starts empty, like UserSymbols below, so neither is null unless set to null explicitly.
        /// </summary>
        public string[] PreloadedJavaClasses = new string[0];
        public UserSymbol[] UserSymbols = new UserSymbol[0];
        public AndroidCreateSymbols CreateSymbols;
    }
}
