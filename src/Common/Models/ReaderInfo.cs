namespace Common.Models
{
    public enum ReaderType
    {
        Unknown
    }

    /// <summary>
    /// One card reader (PKCS#11 slot) and the serial number of the token in it, if any.
    /// </summary>
    public class ReaderInfo
    {
        public string ReaderId { get; set; }
        public bool HasToken { get; set; }
        public ReaderType Type { get; set; }
        public string TokenId { get; set; }
    }
}
