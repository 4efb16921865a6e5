using NiceIO;

namespace AndroidPlayerBuildProgram
{
    /// <summary>
    /// An icon source, and whether it is the player's default rather than the game's own.
    /// </summary>
    public class IconInfo
    {
        public NPath Path;
        public bool IsBaseResource;
    }
}
