using System.Collections.Generic;
using AndroidPlayerBuildProgram.Actions;
using PlayerBuildProgramLibrary;

namespace AndroidPlayerBuildProgram
{
    /// <summary>
    /// The features whose use the manifests depend on.
    /// </summary>
    public class AndroidFeatureChecks : FeatureChecks
    {
        public override IEnumerable<Feature> Features => GenerateManifests.UsedFeatures;
    }
}
