/*
 * Holds the clang path and, for each ABI name, the paths of the objcopy and strip tools.
 * GetABITools looks the tools up by a device type's ABI string.
 */
using System;
using System.Collections.Generic;
using Unity.Android.Types;

namespace AndroidPlayerBuildProgram.Data
{
    public class AndroidABITools
    {
        public string ObjCopyPath;
        public string StripPath;
    }

    public class AndroidSharedLibraryConfiguration
    {
        public string ClangPath;
        /// <summary>
        /// The binary tools of each device ABI.
        /// </summary>
        public Dictionary<string, AndroidABITools> ABITools = new Dictionary<string, AndroidABITools>();

        public AndroidABITools GetABITools(AndroidTargetDeviceType deviceType)
        {
            // The key must match the device type's ABI string exactly; a missing ABI throws
            // instead of returning null.
            if (!ABITools.TryGetValue(deviceType.ABI, out var tools))
                throw new Exception($"No binary tools are given for ABI '{deviceType.ABI}'");
            return tools;
        }
    }
}
