// Stand-in for the editor's common build program data.
namespace BeeBuildProgramCommon.Data
{
    public class ConfigurationData
    {
        /// <summary>
        /// The editor's licence answer. This stand-in has no licence to ask, so it always answers
        /// no, whatever the input says.
        /// </summary>
        public bool AdvancedLicense => false;
    }
}
