// Stand-in for Bee's tool library: the copy tool, on the backend's copy action.
using Bee.Core;
using NiceIO;

namespace Bee.Tools
{
    public class CopyTool
    {
        private static readonly CopyTool s_Instance = new CopyTool();

        public static CopyTool Instance() => s_Instance;

        public NPath Setup(NPath dst, NPath src) => Backend.Current.SetupCopyFile(dst, src);
    }
}
