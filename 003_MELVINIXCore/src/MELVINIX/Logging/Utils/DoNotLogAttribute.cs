using System;

namespace MELVINIX.Logging.Utils
{
    /// <summary>
    /// Marks a property whose value must not be written to the log (e.g. the user's entitlements).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public sealed class DoNotLogAttribute : Attribute
    {
    }
}
