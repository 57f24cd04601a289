/*
 * Two-value status telling whether a PowerShell response succeeded or failed.
 */
namespace SharedModels.LorneTixEntities
{
    public enum PowershellResponseStatus
    {
        /// <summary>
        /// Value zero, so an unset field of this type reads as SUCCESS.
        /// </summary>
        SUCCESS,
        FAILURE
    }
}
