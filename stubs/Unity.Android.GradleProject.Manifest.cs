// Stand-in for the engine's Android manifest model: the manifest's XML (System.Xml.Linq), read and
// patched through typed attributes in the android namespace.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Unity.Android.GradleProject.Manifest
{
    public enum InstallLocation
    {
        auto,
        preferExternal,
        internalOnly
    }

    public enum ScreenOrientation
    {
        Unspecified,
        Portrait,
        ReversePortrait,
        Landscape,
        ReverseLandscape,
        FullUser,
        UserPortrait,
        UserLandscape
    }

    public enum LaunchMode
    {
        Standard,
        [Obsolete]
        SingleTask
    }

    public enum ConfigChanges
    {
        Mcc,
        Mnc,
        Locale,
        Touchscreen,
        Keyboard,
        KeyboardHidden,
        Navigation,
        Orientation,
        ScreenLayout,
        UiMode,
        ScreenSize,
        SmallestScreenSize,
        FontScale,
        LayoutDirection,
        Density
    }

    /// <summary>
    /// An attribute of a manifest element; its value lives in the XML only.
    /// </summary>
    public class Attribute<T>
    {
        private readonly XElement m_Element;
        private readonly XName m_Name;

        internal Attribute(XElement element, XName name)
        {
            m_Element = element;
            m_Name = name;
        }

        private string Text => (string)m_Element.Attribute(m_Name);

        /// <summary>
        /// Replaces the value. Enums are written as their XML values, arrays joined with '|'.
        /// </summary>
        public void Set(T value) => m_Element.SetAttributeValue(m_Name, ToXml(value));

        /// <summary>
        /// The text as the XML holds it (only string attributes are read back).
        /// </summary>
        public T Get() => (T)(object)Text;

        public bool Equals(string value) => Text == value;

        public bool EqualsTrue() => string.Equals(Text, "true", StringComparison.OrdinalIgnoreCase);

        internal static string ToXml(object value) => value switch
        {
            Enum e => char.ToLowerInvariant(e.ToString()[0]) + e.ToString().Substring(1),
            Array a => string.Join("|", a.Cast<object>().Select(ToXml)),
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
    }

    public abstract class ManifestElement
    {
        internal static readonly XNamespace Android = "http://schemas.android.com/apk/res/android";

        internal ManifestElement(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; }

        internal Attribute<T> Attr<T>(string name) => new Attribute<T>(Element, Android + name);

        /// <summary>
        /// The child of that tag and android:name, added (before the application element, if
        /// any) when there is none.
        /// </summary>
        internal XElement Child(string tag, string name)
        {
            var child = Element.Elements(tag).FirstOrDefault(e => (string)e.Attribute(Android + "name") == name);
            if (child != null)
                return child;
            child = new XElement(tag, new XAttribute(Android + "name", name));
            var application = Element.Element("application");
            if (application != null)
                application.AddBeforeSelf(child);
            else
                Element.Add(child);
            return child;
        }
    }

    public class ManifestAttributes : ManifestElement
    {
        internal ManifestAttributes(XElement element) : base(element)
        {
        }

        public Attribute<string> Package => new Attribute<string>(Element, "package");
        public Attribute<InstallLocation> InstallLocation => Attr<InstallLocation>("installLocation");
    }

    public class ApplicationAttributes : ManifestElement
    {
        internal ApplicationAttributes(XElement element) : base(element)
        {
        }

        public Attribute<string> Banner => Attr<string>("banner");
        public Attribute<string> RoundIcon => Attr<string>("roundIcon");
        public Attribute<string> Theme => Attr<string>("theme");
        public Attribute<string> Icon => Attr<string>("icon");
        public Attribute<bool> ExtractNativeLibs => Attr<bool>("extractNativeLibs");
        public Attribute<bool> IsGame => Attr<bool>("isGame");
    }

    public class ActivityAttributes : ManifestElement
    {
        internal ActivityAttributes(XElement element) : base(element)
        {
        }

        public Attribute<ScreenOrientation> ScreenOrientation => Attr<ScreenOrientation>("screenOrientation");
        public Attribute<LaunchMode> LaunchMode => Attr<LaunchMode>("launchMode");
        public Attribute<float> MaxAspectRatio => Attr<float>("maxAspectRatio");
        public Attribute<ConfigChanges[]> ConfigChanges => Attr<ConfigChanges[]>("configChanges");
        public Attribute<bool> ResizeableActivity => Attr<bool>("resizeableActivity");
        public Attribute<bool> HardwareAccelerated => Attr<bool>("hardwareAccelerated");
        public Attribute<bool> Exported => Attr<bool>("exported");
        public Attribute<string> Theme => Attr<string>("theme");
    }

    public class NameValueAttributes : ManifestElement
    {
        internal NameValueAttributes(XElement element) : base(element)
        {
        }

        public Attribute<string> Name => Attr<string>("name");
        public Attribute<string> Value => Attr<string>("value");
    }

    /// <summary>
    /// A meta-data or category element.
    /// </summary>
    public class NamedElement : ManifestElement
    {
        internal NamedElement(XElement element) : base(element)
        {
        }

        public NameValueAttributes Attributes => new NameValueAttributes(Element);
    }

    public class IntentFilter : ManifestElement
    {
        internal IntentFilter(XElement element) : base(element)
        {
        }

        public IEnumerable<NamedElement> CategoryList => Element.Elements("category").Select(e => new NamedElement(e));
    }

    public class Activity : ManifestElement
    {
        internal Activity(XElement element) : base(element)
        {
        }

        public ActivityAttributes Attributes => new ActivityAttributes(Element);
        public IEnumerable<NamedElement> MetaDataList => Element.Elements("meta-data").Select(e => new NamedElement(e));
        public IEnumerable<IntentFilter> IntentFilterList => Element.Elements("intent-filter").Select(e => new IntentFilter(e));
    }

    public class Application : ManifestElement
    {
        internal Application(XElement element) : base(element)
        {
        }

        public ApplicationAttributes Attributes => new ApplicationAttributes(Element);
        public IEnumerable<Activity> ActivityList => Element.Elements("activity").Select(e => new Activity(e));

        public void AddMetaDataValue(string name, string value) => Child("meta-data", name).SetAttributeValue(Android + "value", value);
    }

    public class Manifest : ManifestElement
    {
        internal Manifest(XElement element) : base(element)
        {
        }

        public ManifestAttributes Attributes => new ManifestAttributes(Element);
        public Application Application => new Application(Element.Element("application"));

        public void AddUsesPermission(string name) => Child("uses-permission", name);

        public void AddUsesFeature(string name, bool required) => Child("uses-feature", name).SetAttributeValue(Android + "required", Attribute<bool>.ToXml(required));
    }

    public class AndroidManifestFile
    {
        internal AndroidManifestFile(XDocument document)
        {
            Document = document;
        }

        internal XDocument Document { get; }

        public Manifest Manifest => new Manifest(Document.Root);
    }
}
