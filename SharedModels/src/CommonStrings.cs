/*
 * Shared string constants, here the queue type name for quorum queues.
 */
namespace SharedModels
{
    public static class CommonStrings
    {
        public const string QuorumQueueType = "quorum";
    }
}
