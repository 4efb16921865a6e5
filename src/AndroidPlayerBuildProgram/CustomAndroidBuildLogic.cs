/*
 * Passes the environment data and the Arm PAC/BTI flag unchanged to AndroidBuildLogic and adds
 * nothing of its own.
 */
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.BuildLogic.Android;

namespace AndroidPlayerBuildProgram
{
    public class CustomAndroidBuildLogic : AndroidBuildLogic
    {
        public CustomAndroidBuildLogic(EnvironmentData data, bool enableArmPacBti) : base(data, enableArmPacBti)
        {
        }
    }
}
