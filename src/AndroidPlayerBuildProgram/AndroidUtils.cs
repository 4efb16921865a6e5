/*
 * Maps native architectures to Android ones. Only ARMv7, ARM64, x86 and x64 are known, and any
 * other architecture throws.
 */
using System;
using Bee.NativeProgramSupport;
using Unity.Android.Types;

namespace AndroidPlayerBuildProgram
{
    /// <summary>
    /// Maps the native toolchains and architectures to Android's.
    /// </summary>
    public static class AndroidUtils
    {
        public static AndroidTargetDeviceType GetAndroidTargetDeviceType(ToolChain toolchain)
        {
            // The toolchain's architecture is mapped first. Exactly one device type comes back for
            // the one architecture, so index zero is taken.
            return AndroidTargetDeviceType.GetTargetDeviceTypes(new[] { GetAndroidArchitecture(toolchain.Architecture) })[0];
        }

        public static AndroidArchitecture GetAndroidArchitecture(Architecture architecture)
        {
            switch (architecture)
            {
                case ARMv7Architecture _:
                    return AndroidArchitecture.ARMv7;
                case Arm64Architecture _:
                    return AndroidArchitecture.ARM64;
                case x86Architecture _:
                    return AndroidArchitecture.x86;
                case x64Architecture _:
                    return AndroidArchitecture.x86_64;
                default:
                    // GetAndroidTargetDeviceType also throws this for an unknown architecture.
                    throw new NotImplementedException($"Unknown architecture {architecture.DisplayName}");
            }
        }
    }
}
