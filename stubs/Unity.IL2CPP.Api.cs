// Stand-in for the IL2CPP API types.
namespace Unity.IL2CPP.Api
{
    public enum BuildConfiguration
    {
        Debug,
        Release,
        Master
    }
}
