// Stand-in for the panel's SDK (ModuleShared): platform types, written from their callers in this repository.
namespace ModuleShared;

[Flags]
public enum SupportedOS
{
    Windows = 1,
    Linux = 2,
    OSX = 4,
    FreeBSD = 8
}

public interface IPlatformInfo
{
    SupportedOS OS { get; }
}

public class PlatformInfo : IPlatformInfo
{
    public SupportedOS OS { get; } = OperatingSystem.IsWindows() ? SupportedOS.Windows : OperatingSystem.IsMacOS() ? SupportedOS.OSX : OperatingSystem.IsFreeBSD() ? SupportedOS.FreeBSD : SupportedOS.Linux;
}

[Flags]
public enum PlatformFeatures { }

[AttributeUsage(AttributeTargets.Field)]
public class PlatformFeaturesAttribute(PlatformFeatures features) : Attribute
{
    public PlatformFeatures Features { get; } = features;
}
