/*
 * Holds the certificate file path and password that the rollover step passes to its tool. An empty
 * path makes the step run the tool without the import arguments.
 */
namespace TorbeTec.Library.Models
{
    public class GarvaTecIdentityCertificate
    {
        public GarvaTecIdentityCertificate(
            string certificateFilePath,
            string certificatePassword
        )
        {
            CertificateFilePath = certificateFilePath;
            CertificatePassword = certificatePassword;
        }

        public string CertificateFilePath { get; set; }

        public string CertificatePassword { get; set; }
    }
}
