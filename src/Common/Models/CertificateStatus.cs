namespace Common.Models
{
    /// <summary>
    /// Status of a token certificate, kept per credential id in TokenInfo.
    /// </summary>
    public class CertificateStatus
    {
    }
}
