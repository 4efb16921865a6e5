// Stand-in for the engine's Android types: the settings enums, the API levels and the device types
// with their ABIs.
using System.Collections.Generic;
using System.Linq;

namespace Unity.Android.Types
{
    public enum AndroidArchitecture
    {
        ARMv7,
        ARM64,
        x86,
        x86_64
    }

    public enum AndroidScriptingImplementation
    {
        Mono2x,
        IL2CPP
    }

    public enum AndroidBuildType
    {
        Debug,
        Development,
        Release
    }

    public enum AndroidBuildSystem
    {
        Gradle,
        VisualStudio
    }

    public enum AndroidApplicationSplitMode
    {
        FullPackage,
        Obb,
        AssetPack
    }

    public enum AndroidCreateSymbols
    {
        Disabled,
        Public,
        Enabled
    }

    public enum AndroidHostPlatform
    {
        Windows,
        OSX,
        Linux
    }

    public enum AndroidAssetPackDeliveryType
    {
        InstallTime,
        FastFollow,
        OnDemand
    }

    public enum AndroidOrientation
    {
        Portrait,
        PortraitUpsideDown,
        LandscapeRight,
        LandscapeLeft,
        AutoRotation
    }

    public enum AndroidFullScreenMode
    {
        FullScreenWindow,
        Windowed
    }

    public enum AndroidTextureSupport
    {
        Generic,
        DXT1,
        PVRTC,
        ATC,
        ETC1,
        ETC2,
        ASTC,
        DontInclude
    }

    public enum AndroidGamepadSupportLevel
    {
        SupportsDPad,
        SupportsStandardButtonsAndAxes,
        RequiresStandardButtonsAndAxes
    }

    public enum AndroidTargetDevices
    {
        AllDevices,
        PhonesTabletsAndTVDevicesOnly,
        AndroidTV,
        ChromeBook
    }

    public enum AndroidGraphicsDeviceType
    {
        OpenGLES2,
        OpenGLES3,
        Vulkan
    }

    public enum AndroidPreferredInstallLocation
    {
        Automatic,
        PreferExternal,
        ForceInternal
    }

    public enum AndroidSplashScreenScale
    {
        Center,
        ScaleToFit,
        ScaleToFill
    }

    /// <summary>
    /// Android API levels by their letter and number.
    /// </summary>
    public static class API
    {
        public const int M__23 = 23;
        public const int N__24 = 24;
        public const int O__26 = 26;
        public const int R__30 = 30;
        public const int S__31 = 31;
    }

    public class AndroidTargetDeviceType
    {
        public static readonly AndroidTargetDeviceType ARMv7 = new AndroidTargetDeviceType(AndroidArchitecture.ARMv7, "armeabi-v7a", "ARMv7");
        public static readonly AndroidTargetDeviceType ARM64 = new AndroidTargetDeviceType(AndroidArchitecture.ARM64, "arm64-v8a", "ARM64");
        public static readonly AndroidTargetDeviceType X86 = new AndroidTargetDeviceType(AndroidArchitecture.x86, "x86", "x86");
        public static readonly AndroidTargetDeviceType X86_64 = new AndroidTargetDeviceType(AndroidArchitecture.x86_64, "x86_64", "x64");
        /// <summary>
        /// ARM64 built with the Armv9 security features (pointer authentication, branch targets).
        /// </summary>
        public static readonly AndroidTargetDeviceType ARM64Armv9 = new AndroidTargetDeviceType(AndroidArchitecture.ARM64, "arm64-v8a-armv9", "ARM64");

        private static readonly AndroidTargetDeviceType[] s_DeviceTypes = { ARMv7, ARM64, X86, X86_64 };

        private AndroidTargetDeviceType(AndroidArchitecture architecture, string abi, string il2CppArchitecture)
        {
            TargetArchitecture = architecture;
            ABI = abi;
            Il2CppArchitecture = il2CppArchitecture;
        }

        public AndroidArchitecture TargetArchitecture { get; }
        public string ABI { get; }
        public string Il2CppArchitecture { get; }

        /// <summary>
        /// The device types of the given architectures, in the order ARMv7, ARM64, x86, x86_64.
        /// </summary>
        public static List<AndroidTargetDeviceType> GetTargetDeviceTypes(AndroidArchitecture[] architectures)
        {
            return s_DeviceTypes.Where(t => architectures.Contains(t.TargetArchitecture)).ToList();
        }

        public static AndroidTargetDeviceType GetCorrectDeviceType(AndroidTargetDeviceType deviceType, bool enableArmv9SecurityFeatures)
        {
            return enableArmv9SecurityFeatures && deviceType == ARM64 ? ARM64Armv9 : deviceType;
        }
    }
}
