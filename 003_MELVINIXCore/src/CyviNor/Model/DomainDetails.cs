/*
 * A domain entry that adds a subdomain flag and a logo image, with the logo kept out of JSON.
 */
using MELVINIX.Common.Bindings;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace CyviNor.Model
{
    public class DomainDetails : DetailsBase
    {
        public bool IncludeSubDomains { get => Get(nameof(IncludeSubDomains), false); set => Set(value); }

        [JsonIgnore]
        public ImageSource Logo { get => Get(nameof(Logo), (ImageSource)null); set => Set(value); }
    }
}
