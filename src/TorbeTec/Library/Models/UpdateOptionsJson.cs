/*
 * Site names read from JSON. Required.Always makes Newtonsoft throw during deserialization when
 * any of the three is absent or null.
 */
using Newtonsoft.Json;

namespace TorbeTec.Library.Models
{
    public class UpdateOptionsJson
    {
        [JsonProperty(Required = Required.Always)]
        public string GarvaTecAPI { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string GarvaTecIdentity { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string GarvaTecLegacyServices { get; set; }
    }
}
