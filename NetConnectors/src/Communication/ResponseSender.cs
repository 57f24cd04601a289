/*
 * Publishes the reply messages that the response builder makes for a result, in order, over a
 * RabbitMQ data sender, each to the request's queue with its correlation ID. When LogResponse is
 * set, each sent message is also written to the database log after the password hider has
 * processed it.
 */
using LogCmdlet.API.Interfaces;
using Newtonsoft.Json;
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
        private readonly IJSONHidePassword _passwordHider;

        public ResponseSender(IResponseBuilder responseBuilder, ILogManager logManager, IJSONHidePassword passwordHider)
        {
            _responseBuilder = responseBuilder;
            _logManager = logManager;
            _passwordHider = passwordHider;
        }

        public bool LogResponse { get; set; }

        public void Send(PowerShellExecutionResult result, RequestParams requestParams, string operation, RabbitMQDataSender sender)
        {
            // The sender is disposed when the loop ends or a send throws, so it can't be reused
            // after this call.
            using (sender)
            {
                foreach (var response in _responseBuilder.Build(result, requestParams, operation))
                {
                    // A message is logged only after its publish returns; a send that throws
                    // leaves the remaining batches unsent.
                    sender.SendRequest(response, requestParams.QueueName, requestParams.CorrelationID);
                    if (LogResponse)
                    {
                        _logManager.WriteDBLog((int)LogLevel.Info, $"Sent response to '{requestParams.QueueName}': {_passwordHider.HidePassword(response, Formatting.None)}", requestID: requestParams.RequestId);
                    }
                }
            }
        }
    }
}
