/*
 * Site list read from JSON. Newtonsoft throws during deserialization if the list is missing or
 * null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TorbeTec.Library.Models
{
    public class UpdateOptionsJsonCloud
    {
        [JsonProperty(Required = Required.Always)]
        public List<string> GarvaTecAPIWebsites { get; set; }
    }
}
