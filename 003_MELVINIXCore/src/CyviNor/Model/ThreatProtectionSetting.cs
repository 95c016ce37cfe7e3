using MELVINIX.Common.Bindings;
using CyviNor.Enums;

namespace CyviNor.Model
{
    public class ThreatProtectionSetting : BindableProperty
    {
        public ThreatProtectionSetting(ThreatProtectionSettingsType type)
        {
            Type = type;
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public ThreatProtectionSettingsType Type
        {
            get => Get(defaultValue: ThreatProtectionSettingsType.None);
            private set => Set(value);
        }
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name => Type.ToString();
        /// <summary>
        /// Gets or sets a value indicating whether this instance is enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsEnabled
        {
            get => Get<bool>();
            set
            {
                Set(value);
                RaisePropertyChanged(nameof(IsIncognitoModeEnabled));
            }
        }
        /// <summary>
        /// Gets or sets a value indicating whether this instance has error.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has error; otherwise, <c>false</c>.
        /// </value>
        public bool HasError { get => Get<bool>(); set => Set(value); }
        /// <summary>
        /// Gets a value indicating whether this instance is incognito mode enabled.
        /// </summary>
        public bool IsIncognitoModeEnabled => Type == ThreatProtectionSettingsType.IncognitoMode && IsEnabled;
    }
}
