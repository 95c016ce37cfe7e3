// Stand-in for WindowsAPICodePack's DisplayNameType: the display name form ShellObject.GetDisplayName is asked for.
namespace Microsoft.WindowsAPICodePack.Shell
{
    public enum DisplayNameType
    {
        Default = 0
    }
}
