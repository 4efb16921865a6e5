/*
 * Evaluates manifest decisions and keeps a text report of each. Every Eval method works out a
 * bool, appends a block to the shared report and returns the same bool, so a caller can use it
 * directly in a condition. Each block has an "[applied]" or "[not applied]" line with the message,
 * then one indented "[yes]" or "[no]" line per condition. Feature conditions are resolved through
 * the validator when the decision is evaluated. ToString returns everything recorded so far.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PlayerBuildProgramLibrary;

namespace AndroidPlayerBuildProgram.Actions
{
    /// <summary>
    /// Takes the manifest decisions and keeps the report of each: whether its result was applied,
    /// and the conditions it rests on with their values.
    /// </summary>
    public class ManifestDiagnostics
    {
        public enum Operator
        {
            And,
            Or
        }

        /// <summary>
        /// Feature names, which count as their use, and setting values with their labels.
        /// </summary>
        public class Settings : IEnumerable
        {
            /// <summary>
            /// A null value marks a feature name, which Eval looks up later. A set value is a
            /// setting taken as given.
            /// </summary>
            internal readonly List<(bool? Value, string Label)> m_Entries = new List<(bool? Value, string Label)>();

            public void Add(bool value, string label) => m_Entries.Add((value, label));
            public void Add(string featureName) => m_Entries.Add((null, featureName));
            /// <summary>
            /// Implementing IEnumerable lets callers fill a Settings with collection initializers,
            /// for example { "FeatureName", { true, "label" } }.
            /// </summary>
            public IEnumerator GetEnumerator() => m_Entries.GetEnumerator();
        }

        private readonly FeatureValidator m_Features;
        private readonly StringBuilder m_Report = new StringBuilder();

        public ManifestDiagnostics(FeatureValidator features)
        {
            m_Features = features;
        }

        /// <summary>
        /// The text is appended as it is, with no line break added.
        /// </summary>
        public void AddCustomEntry(string text) => m_Report.Append(text);

        public bool Eval(Settings settings, string resultMessage, Operator op)
        {
            var conditions = settings.m_Entries.Select(e => e.Value.HasValue ? (e.Value.Value, e.Label) : Feature(e.Label)).ToArray();
            // With no entries, And gives true and Or gives false, matching All and Any on an empty
            // sequence.
            var result = op == Operator.And ? conditions.All(c => c.Value) : conditions.Any(c => c.Value);
            return Record(result, $"{resultMessage} ({(op == Operator.And ? "all of" : "any of")})", conditions);
        }

        public bool EvalFeatureUsage(string featureName, string resultMessage)
        {
            var condition = Feature(featureName);
            return Record(condition.Value, resultMessage, condition);
        }

        public bool EvalSettingsValue(bool value, string settingMessage, string resultMessage) => Record(value, resultMessage, (value, settingMessage));

        private (bool Value, string Label) Feature(string name) => (m_Features.IsUsed(name), $"Feature '{name}' is used");

        private bool Record(bool result, string message, params (bool Value, string Label)[] conditions)
        {
            m_Report.AppendLine($"[{(result ? "applied" : "not applied")}] {message}");
            foreach (var c in conditions)
                m_Report.AppendLine($"    [{(c.Value ? "yes" : "no")}] {c.Label}");
            return result;
        }

        public override string ToString() => m_Report.ToString();
    }
}
