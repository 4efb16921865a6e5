// Stand-in for the engine's Gradle project model: the project that keeps its manifest files.
using System.Collections.Generic;
using Unity.Android.GradleProject.Manifest;

namespace Unity.Android.GradleProject
{
    public class AndroidProjectFile<T>
    {
        public AndroidProjectFile(string path, T contents)
        {
            Path = path;
            Contents = contents;
        }

        public string Path { get; }
        public T Contents { get; }
    }

    public class ManifestManager
    {
        private readonly List<AndroidProjectFile<AndroidManifestFile>> m_Manifests = new List<AndroidProjectFile<AndroidManifestFile>>();

        public void AddManifest(AndroidProjectFile<AndroidManifestFile> file) => m_Manifests.Add(file);
    }

    public class GradleProject
    {
        private static readonly GradleProject s_Instance = new GradleProject();

        public static GradleProject GetInstance() => s_Instance;

        public ManifestManager ManifestManager { get; } = new ManifestManager();
    }
}
