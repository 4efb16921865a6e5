using System;
using System.Collections;
using PlayerBuildProgramLibrary;

namespace AndroidPlayerBuildProgram.Actions
{
    public class ManifestDiagnostics
    {
        public enum Operator
        {
            And,
            Or
        }

        public class Settings : IEnumerable
        {
            public void Add(bool value, string label) => throw new NotImplementedException();
            public void Add(string featureName) => throw new NotImplementedException();
            public IEnumerator GetEnumerator() => throw new NotImplementedException();
        }

        public ManifestDiagnostics(FeatureValidator features)
        {
        }

        public void AddCustomEntry(string text) => throw new NotImplementedException();
        public bool Eval(Settings settings, string resultMessage, Operator op) => throw new NotImplementedException();
        public bool EvalFeatureUsage(string featureName, string resultMessage) => throw new NotImplementedException();
        public bool EvalSettingsValue(bool value, string settingMessage, string resultMessage) => throw new NotImplementedException();
    }
}
