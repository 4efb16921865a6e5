/*
 * Icon support flags and a target SDK version, held as plain fields with no logic.
 */
namespace AndroidPlayerBuildProgram.Data
{
    public class AndroidGradleResourcesInformation
    {
        public bool RoundIconsAvailable;
        public bool RoundIconsSupported;
        public bool AdaptiveIconsSupported;
        public int TargetSDKVersion;
    }
}
