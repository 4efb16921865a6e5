// Stand-in for the engine's asset pack distribution data: which pack each asset goes to.
using System.Linq;
using Unity.Android.Types;

namespace Unity.Android.Gradle.AssetPacksDistribution
{
    public enum AssetType
    {
        Core,
        CoreInstallTime,
        Streaming
    }

    public class AssetOutput
    {
        public string SourceFile;
        public AssetType AssetType;
    }

    public class AssetPacksOutputInformation
    {
        public AssetOutput[] Assets = new AssetOutput[0];
        public AndroidAssetPackDeliveryType CoreAssetDeliveryType;
        public AndroidAssetPackDeliveryType StreamingAssetDeliveryType;

        public bool IsCoreAssetPackAvailable() => Assets.Any(a => a.AssetType == AssetType.CoreInstallTime);

        public bool IsStreamingAssetPackAvailable() => Assets.Any(a => a.AssetType == AssetType.Streaming);
    }
}
