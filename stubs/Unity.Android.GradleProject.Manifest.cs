// Stand-in for the engine's Android manifest model.
using System;
using System.Collections.Generic;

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

    public class Attribute<T>
    {
        public void Set(T value) => throw new NotImplementedException();
        public T Get() => throw new NotImplementedException();
        public bool Equals(string value) => throw new NotImplementedException();
        public bool EqualsTrue() => throw new NotImplementedException();
    }

    public class ManifestAttributes
    {
        public Attribute<string> Package;
        public Attribute<InstallLocation> InstallLocation;
    }

    public class ApplicationAttributes
    {
        public Attribute<string> Banner, RoundIcon, Theme, Icon;
        public Attribute<bool> ExtractNativeLibs, IsGame;
    }

    public class ActivityAttributes
    {
        public Attribute<ScreenOrientation> ScreenOrientation;
        public Attribute<LaunchMode> LaunchMode;
        public Attribute<float> MaxAspectRatio;
        public Attribute<ConfigChanges[]> ConfigChanges;
        public Attribute<bool> ResizeableActivity, HardwareAccelerated, Exported;
        public Attribute<string> Theme;
    }

    public class NameValueAttributes
    {
        public Attribute<string> Name, Value;
    }

    public class MetaData
    {
        public NameValueAttributes Attributes;
    }

    public class Category
    {
        public NameValueAttributes Attributes;
    }

    public class IntentFilter
    {
        public IEnumerable<Category> CategoryList;
    }

    public class Activity
    {
        public ActivityAttributes Attributes;
        public IEnumerable<MetaData> MetaDataList;
        public IEnumerable<IntentFilter> IntentFilterList;
    }

    public class Application
    {
        public ApplicationAttributes Attributes;
        public IEnumerable<Activity> ActivityList;
        public void AddMetaDataValue(string name, string value) => throw new NotImplementedException();
    }

    public class Manifest
    {
        public ManifestAttributes Attributes;
        public Application Application;
        public void AddUsesPermission(string name) => throw new NotImplementedException();
        public void AddUsesFeature(string name, bool required) => throw new NotImplementedException();
    }

    public class AndroidManifestFile
    {
        public Manifest Manifest { get; }
    }
}
