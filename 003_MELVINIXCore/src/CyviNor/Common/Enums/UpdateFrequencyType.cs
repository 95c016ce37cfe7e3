using System;
using System.ComponentModel;
using UILib.Utils;

namespace CyviNor.Common.Enums;

/// <summary>
/// Defines the types of update frequency options available for <see cref="UpdateFrequencyConverter"/>.
/// </summary>
/// <remarks>This enumeration is used to specify how often updates should occur. Each value corresponds to a
/// specific frequency option.</remarks>
[Serializable]
public enum UpdateFrequencyType
{
    /// <summary>
    /// Represents the frequency of events occurring every four hours.
    /// </summary>
    /// <remarks>This field is part of the <see cref="UpdateFrequencyType"/> enumeration, which defines various
    /// time intervals for updates. Use <see cref="EveryFourHours"/> to indicate that an action should be
    /// performed every four hours.</remarks>
    
    [Description("Every four hours")]
    EveryFourHours,

    /// <summary>
    /// Represents a frequency type that indicates daily occurrences.
    /// </summary>
    /// <remarks>
    /// This field is part of the <see cref="UpdateFrequencyType"/> enumeration, which defines various
    /// frequency options for update checks. The <c>Daily</c> option is typically used in scenarios
    /// where tasks or events are scheduled to occur once every day.
    /// </remarks>
    
    [Description("Daily")]
    Daily,
    
    /// <summary>
    /// When used as UpdateFrequencyType, represents the state of having zero checks.
    /// </summary>
    
    [Description("Never")]
    Never
}
