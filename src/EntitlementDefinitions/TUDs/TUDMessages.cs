/*
 * Request and reply types with no members; Json.NET serializes each of them as {}.
 */
namespace talnenia.EntitlementDefinitions.TUDs
{
    public class TUDRequest
    {
    }

    public class TUDResponse
    {
    }
}
