/*
 * Paths and folders that the build program reports back, held as plain strings with no logic.
 */
namespace AndroidPlayerBuildProgram.Data
{
    public class AndroidPlayerBuildProgramOutput
    {
        public string GradleProjectDir;
        public string PlayerManagedAssembliesDir;
        public string Obb;
        public string SymbolsPackage;
        public string Il2CppBackupFolder;
    }
}
