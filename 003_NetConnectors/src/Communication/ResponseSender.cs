using LogCmdlet.API.Interfaces;
using NetConnectors.Communication.Interfaces;
using RabbitMQOperator.Communication;
using SharedModels.Entities;
using SharedModels.Enums;

namespace NetConnectors.Communication
{
    internal class ResponseSender : IResponseSender
    {
        private readonly IResponseBuilder _responseBuilder;
        private readonly ILogManager _logManager;

        public ResponseSender(IResponseBuilder responseBuilder, ILogManager logManager)
        {
            _responseBuilder = responseBuilder;
            _logManager = logManager;
        }

        public bool LogResponse { get; set; }

        public void Send(PowerShellExecutionResult result, RequestParams requestParams, string operation, RabbitMQDataSender sender)
        {
            using (sender)
            {
                foreach (var response in _responseBuilder.Build(result, requestParams, operation))
                {
                    sender.SendRequest(response, requestParams.QueueName, requestParams.CorrelationID);
                    if (LogResponse)
                    {
                        _logManager.WriteDBLog((int)LogLevel.Info, $"Sent response to '{requestParams.QueueName}': {response}", requestID: requestParams.RequestId);
                    }
                }
            }
        }
    }
}
