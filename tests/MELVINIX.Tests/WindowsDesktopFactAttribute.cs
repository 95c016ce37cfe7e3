using Xunit;

namespace MELVINIX.Tests;

/// <summary>
/// A test of program code that loads WPF types (AppSettingsManager's debouncer holds a DispatcherPriority; view models
/// reach Application and the dispatcher): it runs where the Windows desktop runtime is present and is skipped elsewhere.
/// </summary>
public sealed class WindowsDesktopFactAttribute : FactAttribute
{
    public WindowsDesktopFactAttribute()
    {
        Skip = WindowsDesktop.SkipReason;
    }
}

/// <summary>
/// As <see cref="WindowsDesktopFactAttribute"/>, for a theory.
/// </summary>
public sealed class WindowsDesktopTheoryAttribute : TheoryAttribute
{
    public WindowsDesktopTheoryAttribute()
    {
        Skip = WindowsDesktop.SkipReason;
    }
}

internal static class WindowsDesktop
{
    public static string SkipReason => Type.GetType("System.Windows.Threading.DispatcherPriority, WindowsBase", throwOnError: false) == null
        ? "Needs the Windows desktop runtime (the code under test loads WPF types or the registry)."
        : null;
}
