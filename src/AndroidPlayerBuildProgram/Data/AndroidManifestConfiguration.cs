/*
 * Plain settings for the launcher and library manifests. They are the template and manifest paths
 * for each module, the package name, then window, display, graphics, install, orientation and
 * permission options. The class has no logic, so any checks or defaults other than GraphicsDevices
 * are applied wherever these values are read.
 */
using Unity.Android.Types;

namespace AndroidPlayerBuildProgram.Data
{
    public class AndroidManifestConfiguration
    {
        public string LauncherManifestTemplatePath;
        public string LibraryManifestTemplatePath;
        public string LauncherManifestPath;
        public string LibraryManifestPath;
        public string PackageName;
        public bool TVCompatibility;
        public bool BannerEnabled;
        public int TargetSDKVersion;
        public bool ResizableWindow;
        public AndroidFullScreenMode FullScreenMode;
        public int DefaultWindowWidth;
        public int DefaultWindowHeight;
        public int MinimumWindowWidth;
        public int MinimumWindowHeight;
        public bool PreserveFramebufferAlpha;
        public bool IsGame;
        public AndroidTextureSupport TextureSupport;
        public AndroidGamepadSupportLevel GamepadSupportLevel;
        public bool ChromeOSInputEmulation;
        public AndroidTargetDevices TargetDevices;
        public bool ARCoreEnabled;
        public AndroidSplashScreenScale SplashScreenScale;
        public bool VREnabled;
        public bool StartInFullscreen;
        public bool RenderOutsideSafeArea;
        /// <summary>
        /// Starts as an empty array, so a configuration that never sets it lists no graphics
        /// devices instead of being null.
        /// </summary>
        public AndroidGraphicsDeviceType[] GraphicsDevices = new AndroidGraphicsDeviceType[0];
        public bool OpenGLRequireES31AEP;
        public bool OpenGLRequireES32;
        public bool OpenGLRequireES31;
        public AndroidPreferredInstallLocation PreferredInstallLocation;
        public int SupportedAspectRatioMode;
        public float MaxAspectRatio;
        public AndroidOrientation DefaultInterfaceOrientation;
        public bool AllowedAutorotateToPortrait;
        public bool AllowedAutorotateToPortraitUpsideDown;
        public bool AllowedAutorotateToLandscapeLeft;
        public bool AllowedAutorotateToLandscapeRight;
        public bool UseLowAccuracyLocation;
        public bool ForceInternetPermission;
        public bool ForceSDCardPermission;
    }
}
