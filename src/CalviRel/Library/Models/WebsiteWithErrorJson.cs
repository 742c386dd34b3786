/*
 * Pairs a website name with a step name and a message, all plain strings.
 */
using Setup.Common.IIS.Models;

namespace CalviRel.Library.Models
{
    public class WebsiteWithErrorJson
    {
        public string Name { get; set; }
        public string Step { get; set; }
        public string Message { get; set; }
    }
}
