namespace LandeTroCertificateManager
{
    public class CryptoAPIUtility
    {
    }
}
