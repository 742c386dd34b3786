/*
 * Pairs a website name with a step name and a message, all plain strings.
 */
namespace CalviRel.Library.Models
{
    public class WebsiteWithErrorJson
    {
        public string Name { get; set; }
        public string Step { get; set; }
        public string Message { get; set; }
    }
}
