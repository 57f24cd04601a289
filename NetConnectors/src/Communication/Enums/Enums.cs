/*
 * Broadcast result values, and communication types numbered BroadcastDashboard 1 and Data 2.
 */
namespace NetConnectors.Communication.Enums
{
    public enum BroadcastResultType
    {
        Ok,
        Error
    }

    public enum CommunicationTypes
    {
        BroadcastDashboard = 1,
        Data
    }
}
