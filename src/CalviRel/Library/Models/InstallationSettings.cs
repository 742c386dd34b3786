/*
 * Maps one Property/Value row returned by the address stored procedure.
 */
namespace CalviRel.Library.Models
{
    public class InstallationSettings
    {
        public string Property { get; set; }
        //ex. https://192.168.1.65/GarvaTec.Identity
        public string Value { get; set; }
    }
}
