// Stand-in for Bee's Android NDK toolchain: it only carries the architecture and the NDK path;
// the NDK's tools themselves are named by the input data.
using Bee.NativeProgramSupport;
using NiceIO;

namespace Bee.Toolchain.Android
{
    public class AndroidNdk
    {
        public class Locator
        {
            private readonly Architecture m_Architecture;

            public Locator(Architecture architecture)
            {
                m_Architecture = architecture;
            }

            public AndroidNdk UseSpecific(NPath path) => new AndroidNdk(m_Architecture, path);
        }

        public static readonly Locator LocatorArmv7 = new Locator(Architecture.Armv7);
        public static readonly Locator LocatorArm64 = new Locator(Architecture.Arm64);
        public static readonly Locator Locatorx86 = new Locator(Architecture.x86);
        public static readonly Locator Locatorx64 = new Locator(Architecture.x64);

        public AndroidNdk(Architecture architecture, NPath path)
        {
            Architecture = architecture;
            Path = path;
        }

        public Architecture Architecture { get; }
        public NPath Path { get; }
    }

    public class AndroidNdkToolchain : ToolChain
    {
        public AndroidNdkToolchain(AndroidNdk ndk)
        {
            Ndk = ndk;
        }

        public AndroidNdk Ndk { get; }

        public override Architecture Architecture => Ndk.Architecture;
    }
}
