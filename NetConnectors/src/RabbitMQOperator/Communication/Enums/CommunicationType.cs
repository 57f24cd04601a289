/*
 * Chooses what a receiver consumes: the configured queue or its own broadcast queue.
 */
namespace RabbitMQOperator.Communication.Enums
{
    public enum CommunicationType
    {
        DATA_RECEIVER,
        Broadcast
    }
}
