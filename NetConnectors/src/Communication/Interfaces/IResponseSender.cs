using RabbitMQOperator.Communication;
using SharedModels.Entities;

namespace NetConnectors.Communication.Interfaces
{
    public interface IResponseSender
    {
        bool LogResponse { get; set; }

        /// <summary>
        /// Sends the replies to the request's reply-to queue with its correlation ID, then
        /// disposes the sender.
        /// </summary>
        void Send(PowerShellExecutionResult result, RequestParams requestParams, string operation, RabbitMQDataSender sender);
    }
}
