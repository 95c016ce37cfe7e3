using System;
using System.ComponentModel;

namespace Bootstrapper;

/// <summary>
/// Switches the bootstrapper understands on its command line; the description is the switch as written.
/// </summary>
[Flags]
public enum CommandLineArgumentType
{
    None = 0,

    [Description("/FromSparkleUpdater")]
    FromSparkleUpdater = 1
}
