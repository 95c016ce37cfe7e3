/*
 * Defines two metadata attributes: an assembly-level one carrying an UpdateChannel value, and a
 * method-level one, allowed once per method and not inherited, that carries an integer priority.
 */
using System.Reflection;
using MELVINIX.Common.Enums;

namespace MELVINIX.Common.Attributes;


[AttributeUsage(AttributeTargets.Assembly)]
public class BuildVariantAttribute : Attribute
{
    public UpdateChannel Variant { get; } = UpdateChannel.Stable;

    public BuildVariantAttribute(UpdateChannel variant)
    {
        Variant = variant;
    }
}

[AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
public sealed class EventPriorityAttribute : Attribute
{
    public int Priority { get; }
    
    public EventPriorityAttribute(int priority)
    {
        Priority = priority;
    }
}
