/*
 * Kinds of request; Unknown comes first, so it is the default value.
 */
namespace SharedModels.Enums
{
    public enum RequestTypes
    {
        Unknown,        
        Data,
        Healthcheck
    }
}
