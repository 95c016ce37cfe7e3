/*
 * Settings base that adds BindableBase change notification and keeps unmatched JSON properties in
 * ExtensionData, so they survive a load-save cycle.
 */
using Prism.Mvvm;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CyviNor.Settings
{
    public class JsonBase : BindableBase
    {
        [JsonExtensionData]
        public Dictionary<string, object> ExtensionData { get; set; } = new Dictionary<string, object>();
    }
}
