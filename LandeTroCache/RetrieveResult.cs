namespace LandeTroCache
{
    public enum RetrieveResult
    {
        RETRIEVE_NOT_FOUND = 0,
        RETRIEVE_MATCH = 1,
        REVALIDATION = 2
    }
}
