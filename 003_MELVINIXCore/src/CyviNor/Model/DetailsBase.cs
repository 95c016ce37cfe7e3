/*
 * Common bindable base for entries in a selectable list, holding an init-only Id, display names
 * and selection flags. Selecting an entry through Select also disables it.
 */
using MELVINIX.Common.Bindings;
using System.Text.Json.Serialization;

namespace CyviNor.Model
{
    public class DetailsBase : BindableProperty
    {

        public DetailsBase()
        {
            // The backing store defaults both flags to false, so they are set here to make new
            // entries start enabled and selectable.
            IsEnabled = true;
            IsSelectable = true;
        }

        #region Public properties

        public string Id { get; init; }

        /// <summary>
        /// Gets or sets a name to be displayed in UI views in a human readable form.
        /// </summary>
        public string DisplayName { get; set; }

        [JsonIgnore]
        public virtual string DisplayText => DisplayName;

        [JsonIgnore]
        public string Name { get; set; }

        [JsonIgnore]
        public bool IsSelected { get => Get(nameof(IsSelected), false); set => Set(value); }
        [JsonIgnore]
        public bool IsSelectable { get => Get(nameof(IsSelectable), false); set => Set(value); }
        [JsonIgnore]
        public bool IsEnabled { get => Get(nameof(IsEnabled), false); set => Set(value); }
        #endregion

        /// <summary>
        /// The assignment sets IsSelected first and then uses its value: selecting disables the
        /// entry, and deselecting enables it again.
        /// </summary>
        internal void Select(bool isSelected) => IsEnabled = !(IsSelected = isSelected);
    }
}
