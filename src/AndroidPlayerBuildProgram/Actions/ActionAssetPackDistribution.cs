using System.IO;
using System.Linq;
using System.Text.Json;
using Bee.Core;
using Bee.Serialization;
using NiceIO;
using Unity.Android.Gradle;
using Unity.Android.Gradle.AssetPacksDistribution;
using Unity.Android.Types;

namespace AndroidPlayerBuildProgram.Actions
{
    /// <summary>
    /// Decides the pack of each asset and writes it as AssetPacksOutputInformation JSON, which the
    /// next build reads at setup time.
    /// </summary>
    public class ActionAssetPackDistribution
    {
        public class AssetInputInformation
        {
            public string SourceFile;
            public string DestinationFile;
        }

        public class Arguments
        {
            public AssetInputInformation[] Assets;
            public string Output;
        }

        public static void Setup(NPath output, NPath[] inputs, Arguments arguments)
        {
            arguments.Output = output.ToString();
            Backend.Current.AddCSharpAction("Asset pack distribution", new[] { output }, inputs, Run, arguments);
        }

        /// <summary>
        /// StreamingAssets go to the streaming pack, the first scene's resources stay in the base
        /// module, and the rest goes to the core install-time pack.
        /// </summary>
        public static void Run(CSharpActionContext context, Arguments arguments)
        {
            var information = new AssetPacksOutputInformation
            {
                Assets = arguments.Assets.Select(a => new AssetOutput
                {
                    SourceFile = a.SourceFile,
                    AssetType = a.DestinationFile.ToNPath().IsChildOf(AndroidProjectGradle.StreamingAssets) ? AssetType.Streaming :
                        AndroidProjectGradle.IsFirstSceneResource(a.DestinationFile) ? AssetType.Core : AssetType.CoreInstallTime
                }).ToArray(),
                CoreAssetDeliveryType = AndroidAssetPackDeliveryType.InstallTime,
                StreamingAssetDeliveryType = AndroidAssetPackDeliveryType.FastFollow
            };
            File.WriteAllText(arguments.Output, JsonSerializer.Serialize(information, ObjectsFromDisk.Options));
        }
    }
}
