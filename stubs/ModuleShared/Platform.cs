// Stand-in for the panel's SDK (ModuleShared): platform types, written from their callers in this repository.
namespace ModuleShared;

public enum SupportedOS
{
    Windows,
    Linux,
    OSX,
    FreeBSD
}
