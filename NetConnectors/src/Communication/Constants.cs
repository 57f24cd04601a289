/*
 * Nested static classes hold string constants; Operations defines the Search operation name.
 */
namespace NetConnectors.Communication
{
    static class Constants
    {
        public static class Operations
        {
            public const string Search = "SEARCH";
        }//class
    }//class
}
