namespace LandeTroCertificateManager
{
    public class InMemoryCache
    {
    }
}
