/*
 * Three folder-name string constants: WebUI, UserPages and Data.
 */
namespace RenneDor
{
    public static class Constants
    {
        public const string WebUIFolder = "WebUI";
        public const string UserPagesFolder = "UserPages";
        public const string DataFolder = "Data";
    }
}
