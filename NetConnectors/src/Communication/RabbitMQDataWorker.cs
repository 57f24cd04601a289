/*
 * Consumes data requests from a RabbitMQ receiver and runs each one in a separate request-runner
 * process. A message goes from the receiver event into ExecuteRequest, which builds request
 * parameters from the JSON, logs a password-masked copy and validates it. It then starts the
 * runner, hands it a header and the message through a pipes client under a generated pipe name,
 * and sends the runner's result back before acking; failures NAck instead. The single receiver is
 * created, replaced and torn down under one lock, and Dispose raises a flag that stops later
 * creation and handling. Start creates the first receiver; CheckConnection and UpdateConfig
 * rebuild it.
 */
using Autofac;
using ConfigManager;
using IPCommunicator.Interfaces;
using IPCommunicator.Models;
using LogCmdlet.API;
using LogCmdlet.API.Enums;
using LogCmdlet.API.Interfaces;
using NetConnectors.Communication.Enums;
using NetConnectors.Communication.Interfaces;
using NetConnectors.Extensions;
using NetConnectors.Helpers;
using NetConnectors.IPC.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQOperator.Communication;
using RabbitMQOperator.Communication.Enums;
using RabbitMQOperator.Entities;
using RabbitMQOperator.Interfaces;
using SharedModels;
using SharedModels.Entities;
using SharedModels.Enums;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace NetConnectors.Communication
{
    internal class RabbitMQDataWorker : IRabbitMQWorker
    {
        /// <summary>
        /// Current connection params. UpdateConfig replaces them, and they take effect only when
        /// CreateBrokerReceiver builds a receiver or a reply builds its own data sender.
        /// </summary>
        public RabbitMQConnectionParams ConnectionParams { get => _rabbitMQConnectionParams; }

        /// <summary>
        /// Raised only by Dispose and never lowered, so a disposed worker cannot create a receiver
        /// or handle messages again.
        /// </summary>
        bool _isDisposed = false;
        /// <summary>
        /// Root Autofac container. Every method opens its own lifetime scope from it, so per-call
        /// services are released when that method ends.
        /// </summary>
        private IContainer _container;
        /// <summary>
        /// Null whenever no receiver exists; the lock below guards its replacement and its
        /// disposal.
        /// </summary>
        IReceiver<ReceiveMessageArgs> _brokerReceiver;
        RabbitMQConnectionParams _rabbitMQConnectionParams;
        /// <summary>
        /// Shared by CreateBrokerReceiver and DisposeBrokerReceiver. A C# lock can be re-entered by
        /// the thread that holds it, so the dispose call made inside CreateBrokerReceiver's lock
        /// does not block.
        /// </summary>
        readonly object _lockBrokerReceiver = new object();

        public RabbitMQDataWorker(IContainer container, RabbitMQConnectionParams rabbitMQConnectionParams)
        {
            _container = container;
            _rabbitMQConnectionParams = rabbitMQConnectionParams;
        }

        /// <summary>
        /// The disposed flag is up before the container is cleared, so later handlers stop at it
        /// without opening a lifetime scope.
        /// </summary>
        public void Dispose()
        {
            using (var scope = _container.BeginLifetimeScope())
            {
                var logManager = LogHelper.GetLogger(scope);
                logManager?.WriteDBLog((int)LogLevel.Debug, $"Disposing broker reciever");
                _isDisposed = true;
                DisposeBrokerReceiver();
                logManager?.WriteDBLog((int)LogLevel.Debug, $"Disposing broadcast reciever");
                // Only the reference is dropped here; this method does not dispose the container
                // object itself.
                _container = null;
            }
        }

        /// <summary>
        /// Creates the receiver. Failures are logged rather than thrown, and a disposed worker or
        /// disabled RabbitMQ leaves no receiver.
        /// </summary>
        public void Start()
        {
            CreateBrokerReceiver();
        }

        private void CreateBrokerReceiver()
        {
            if (_isDisposed)
                return;

            using var scope = _container.BeginLifetimeScope();
            var config = scope.Resolve<Configurator<ConfigInstance>>();
            var logManager = LogHelper.GetLogger(scope);

            try
            {
                // Everything from tearing down the old receiver to Run happens under this lock, so
                // two concurrent calls cannot both install a receiver.
                lock (_lockBrokerReceiver)
                {
                    if (_brokerReceiver != null)
                    {
                        logManager?.WriteDBLog((int)LogLevel.Debug, $"Broker receiver is not null, disposing it first");
                        DisposeBrokerReceiver();
                    }

                    // A Dispose that ran while this call waited for the lock leaves no receiver.
                    if (_isDisposed)
                        return;

                    // A disabled config returns after the old receiver is already gone, leaving
                    // the field null.
                    if (config.Config.IsRabbitMQEnabled == false)
                    {
                        logManager?.WriteDBLog((int)LogLevel.Info, "RabbitMQ is not enabled in config file. Skiping.");
                        return;
                    }

                    logManager?.WriteDBLog((int)LogLevel.Debug, $"Subscribing on received brocker event");

                    // The logger is resolved from the root container rather than this method's
                    // scope, because the scope is disposed when the method returns while the
                    // receiver keeps running.
                    _brokerReceiver = new RabbitMQReceiver(
                        _rabbitMQConnectionParams,
                        CommunicationType.DATA_RECEIVER,
                        _container.Resolve<ILogManager>()
                    );

                    _brokerReceiver.OnRequestReceived += BrokerReceiver_RequestReceived;
                    _brokerReceiver.OnError += OnBrokerError;
                    _brokerReceiver.OnInfo += OnBrokerInfo;

                    _brokerReceiver.Run();

                    logManager?.WriteDBLog((int)LogLevel.Info, $"Subscribed on received brocker event");
                }
            }
            catch (Exception ex)
            {
                // If Run throws, the field keeps the new receiver, and CheckConnection rebuilds it
                // once it reports IsOpen as false. A constructor failure leaves the field null.
                logManager?.WriteToAllLogs((int)LogLevel.Fatal, $"RabbitMQ could not create brocker due to '{ex}'");
            }
        }

        /// <summary>
        /// Tears down any current receiver and builds a fresh one from the current params and
        /// config.
        /// </summary>
        public void OnConcurrencyChanged(ushort newConcurrencyValue)
        {
            if (_brokerReceiver != null)
            {
                DisposeBrokerReceiver();
            }

            CreateBrokerReceiver();
        }

        /// <summary>
        /// Broker info events go to the DB log only; without a logger they are dropped.
        /// </summary>
        private void OnBrokerInfo(object sender, string e)
        {
            using var scope = _container.BeginLifetimeScope();
            var logManager = LogHelper.GetLogger(scope);

            if (logManager is null)
                return;

            logManager.WriteDBLog((int)LogLevel.Info, $"Broker info at '{sender}' - '{e}'");
        }

        /// <summary>
        /// Broker errors go to all logs at Error level; without a logger they are dropped.
        /// </summary>
        private void OnBrokerError(object sender, string e)
        {
            using var scope = _container.BeginLifetimeScope();
            var logManager = LogHelper.GetLogger(scope);

            if (logManager is null)
                return;

            logManager.WriteToAllLogs((int)LogLevel.Error, $"Broker error at '{sender}' - '{e}'");
        }

        /// <summary>
        /// Runs the whole request, including the external runner, before returning. For Search,
        /// matched here ordinally and case-sensitively, it then waits 300 ms and forces a
        /// collection of every generation.
        /// </summary>
        private async void BrokerReceiver_RequestReceived(object sender, ReceiveMessageArgs e)
        {
            // After Dispose the container is gone; the message is refused and left unsettled.
            if (_isDisposed)
                return;

            using var scope = _container.BeginLifetimeScope();
            var logManager = LogHelper.GetLogger(scope);

            logManager?.WriteDBLog((int)LogLevel.Debug, $"Receive message, receiver type Broker ");
            await ExecuteRequest(e);

            if (string.Equals(Constants.Operations.Search, e.Operation))
            {

                await Task.Delay(300);

                GC.Collect(GC.MaxGeneration);
                logManager.WriteDBLog((int)LogLevel.Debug, $"Call GC manualy");
            }
        }

        /// <summary>
        /// Apart from the disposed path, the message ends with Ack once a validation-error reply or
        /// a runner result has been sent. It ends with NAck when the runner result is null or any
        /// exception reaches the catch.
        /// </summary>
        private async Task ExecuteRequest(ReceiveMessageArgs e)
        {
            // This scope spans the awaits below, so the process proxy, pipe client and response
            // senders resolved from it stay alive until the request finishes.
            using var scope = _container.BeginLifetimeScope();
            var config = scope.Resolve<Configurator<ConfigInstance>>();
            var logManager = LogHelper.GetLogger(scope);
            var methodName = ReflectionHelper.GetFullMethodName();

            if (_isDisposed)
            {
                logManager?.WriteDBLog((int)LogLevel.Warning, $"Provisioning request was received, but disposed flag is up. Connector refuses to handle this message and it will be returned to general queue.", methodName);
                return;
            }

            try
            {
                var requestParamCreator = scope.Resolve<IRequestParamCreator>();
                // With RequestParamCreator the builder runs the field mappers over the raw
                // message; malformed JSON throws here and ends in the catch, which NAcks.
                var requestParamsBuilder = requestParamCreator.GetBuilder(e.Message);
                // Reply queue, type id and correlation id come from the broker message rather than
                // the JSON body, and they are set before Build.
                var requestParams = requestParamsBuilder.SetQueueName(e.ReplyToUrl)
                                                       .SetTypeID(e.TypeId)
                                                       .SetCorrelationID(e.CorrelationId)
                                                       .Build();
                // requestGUID tags every later log line and is handed to the runner in both its
                // arguments and its header.
                string requestGUID = requestParams.RequestId;
                logManager.WriteDBLog((int)LogLevel.Info, $"Received DATA request: Openration {e.Operation}, Assigned requestGUID is '{requestGUID}', ReplyToUrl = {(e.ReplyToUrl ?? string.Empty)}", methodName, requestID: requestGUID);

                string passwordHiddenMessage;
                // Only the logged copy is masked; the original message still goes to validation
                // and to the runner. The error handler is attached just for this call and detached
                // before the hider is disposed.
                using (var jsonPasswordHider = scope.Resolve<IJSONHidePassword>())
                {
                    jsonPasswordHider.OnError += PasswordHider_OnError;
                    passwordHiddenMessage = jsonPasswordHider.HidePassword(e.Message, Formatting.None, PasswordBehavior.Hide);
                    logManager?.WriteDBLog((int)LogLevel.Info, $"{passwordHiddenMessage}", methodName, requestGUID);
                    jsonPasswordHider.OnError -= PasswordHider_OnError;
                }

                // Validation comes after the params are built, so an invalid request can still be
                // answered on its reply queue with its correlation id.
                if (!requestParamCreator.ValidateRequest(e.Message, out string validationError))
                {
                    logManager?.WriteDBLog((int)LogLevel.Error, $"Invalid LorneTix request: {validationError}", requestID: requestGUID);

                    // The error reply is an execution result that holds only the validation
                    // message.
                    var errorResponse = new PowerShellExecutionResult();
                    errorResponse.ErrorMessages.Add(validationError);

                    var responseSender = scope.Resolve<IResponseSender>();
                    responseSender.LogResponse = true;
                    responseSender.Send(errorResponse,
                                        requestParams,
                                        e.Operation,
                                        new RabbitMQDataSender(_rabbitMQConnectionParams, logManager));

                    // Invalid requests are acknowledged after the reply, so they are settled
                    // rather than returned to the queue.
                    e.Ack();
                    logManager?.WriteDBLog((int)LogLevel.Debug, $"Sending ACK signal", requestID: requestGUID);
                    return;
                }

                var connectorOperation = e.Operation;
                string executingDir = GetExecutingDirectoryName();

                // A fresh GUID per request names the pipe. The same value is the runner's first
                // argument and is passed to RequestProcessing, so both sides use one name.
                string pipeName = Guid.NewGuid().ToString();

                // Positional, space-separated arguments: pipe name, log level, connector name,
                // timeout minutes, log size, executing directory, request id and operation. Text
                // values go through ToConsoleString.
                string processArgs = $"{pipeName} {config.Config.LogLevel} {config.Config.ConnectorName.ToConsoleString()} {config.Config.ExecutionTimeoutMin} {config.Config.LogSize} {executingDir.ToConsoleString()} {requestGUID} {connectorOperation.ToConsoleString()}";

                // The header carries the request params and a snapshot of runner settings; it
                // travels as JSON next to the raw message.
                var headerParams = new IPHeaderParams
                {
                    ConnectorOperation = connectorOperation,
                    MinLogLevel = config.Config.LogLevel,
                    RequestID = requestGUID,
                    ConnectorName = config.Config.ConnectorName,
                    SaveSimulationRequest = config.Config.IsSaveRequestEnabled,
                    BatchSize = config.Config.SearchResponseBatchSize,
                    RequestParams = requestParams,
                    IsStatusLogEnabled = config.Config.IsStatusLogEnabled
                };

                logManager?.WriteDBLog((int)LogLevel.Debug, $"Prepared iPHeader to pass to Request runner '{headerParams}'", methodName, requestGUID);
                var messageInfo = new MessageInfo()
                {
                    Data = e.Message,
                    Header = JsonConvert.SerializeObject(headerParams)
                };

                // The proxy is disposed when this method returns, after the runner has answered or
                // the wait has ended.
                using var processProxy = scope.Resolve<IProcessProxy>();

                logManager?.WriteDBLog((int)LogLevel.Debug, $"Starting request runner by path = {config.Config.RequestRunnerPath}, with args={processArgs}", null, requestGUID);
                processProxy.Start(processArgs, config.Config.RequestRunnerPath);
                var pipesClient = scope.Resolve<IPipesClient>();
                // ExecutionTimeoutMin is in minutes; for example, 5 becomes a 300-second wait,
                // which the next log line prints.
                var awaitTimeout = TimeSpan.FromMinutes(config.Config.ExecutionTimeoutMin);
                logManager?.WriteDBLog((int)LogLevel.Debug, $"Starting request runner (awaiting max: '{awaitTimeout.TotalSeconds} sec.')", null, requestGUID);
                var runnerResponse = await pipesClient.RequestProcessing(messageInfo, awaitTimeout, pipeName);

                if (runnerResponse != null)
                {
                    // The runner returns its result as JSON in Data. A deserialization error goes
                    // to the catch and NAcks even though the runner finished.
                    var powerShellExecutionResult = Newtonsoft.Json.JsonConvert.DeserializeObject<PowerShellExecutionResult>(runnerResponse.Data);

                    var responseSender = scope.Resolve<IResponseSender>();
                    responseSender.LogResponse = true;
                    // Replies are logged by default; for Search, matched here ignoring case,
                    // LogSearchResponses decides.
                    if (string.Equals(headerParams.ConnectorOperation, Constants.Operations.Search, StringComparison.OrdinalIgnoreCase))
                    {
                        responseSender.LogResponse = config.Config.LogSearchResponses;
                    }
                    responseSender.Send(powerShellExecutionResult, requestParams, e.Operation, new RabbitMQDataSender(_rabbitMQConnectionParams, logManager));

                    // Ack follows Send, so a send that throws leads to NAck in the catch instead.
                    e.Ack();
                    logManager?.WriteDBLog((int)LogLevel.Info, $"Sending ACK signal", requestID: requestGUID);
                }
                else
                {
                    // No reply is sent on this path; the message is only NAcked.
                    e.NAck();
                    logManager?.WriteToAllLogs((int)LogLevel.Fatal, $"runnerResponse was null at pipesClient.RequestProcessing. Sending NAck. Request runner crashed or operation timeout was reached.");
                }
            }
            catch (Exception ex)
            {
                // NAck itself can throw, so it sits in its own try; that failure is logged at Info
                // and swallowed.
                try
                {
                    logManager?.WriteToAllLogs((int)LogLevel.Fatal, $"Sending NAck. Exception while handling LorneTix request {ex}");
                    e.NAck();
                    return;
                }
                catch (Exception innerEx)
                {
                    logManager?.WriteDBLog((int)LogLevel.Info, $"Cannot send NAck. Most probably connection is already closed and NACk was sent automatically. Inner exception is '{innerEx}'");
                    return;
                }
            }
        }

        /// <summary>
        /// When RabbitMQ is enabled, a missing or closed receiver is rebuilt and an open one is
        /// left alone. When disabled, this only logs and leaves any existing receiver in place;
        /// UpdateConfig is what disposes it.
        /// </summary>
        public void CheckConnection()
        {
            using var scope = _container.BeginLifetimeScope();
            var config = scope.Resolve<Configurator<ConfigInstance>>();
            var logManager = LogHelper.GetLogger(scope);

            if (config.Config.IsRabbitMQEnabled)
            {
                if (_brokerReceiver == null)
                {
                    if (config.Config.IsStatusLogEnabled)
                        logManager?.WriteDBLog((int)LogLevel.Debug, $"Data receiver is null while checking connection. Creating it back.", ReflectionHelper.GetFullMethodName());

                    CreateBrokerReceiver();
                    return;
                }

                if (_brokerReceiver.IsOpen == false)
                {
                    if (config.Config.IsStatusLogEnabled)
                        logManager?.WriteDBLog((int)LogLevel.Debug, $"Data receiver is not open while checking connection. Creating it back.", ReflectionHelper.GetFullMethodName());

                    CreateBrokerReceiver();
                    return;
                }

                if (config.Config.IsStatusLogEnabled)
                    logManager?.WriteDBLog((int)LogLevel.Debug, $"Data receiver is already open. No action needed.");
            }
            else
            {
                if (config.Config.IsStatusLogEnabled)
                    logManager?.WriteDBLog((int)LogLevel.Debug, "Data connection is disabled in config file", ReflectionHelper.GetFullMethodName());
            }
        }

        private string GetExecutingDirectoryName()
        {
            // Folder of the running assembly, passed to the runner as its sixth argument.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Logs password-hider errors to all logs at Error level, through a scope of its own.
        /// </summary>
        private void PasswordHider_OnError(object sender, string e)
        {
            using var scope = _container.BeginLifetimeScope();
            var logManager = LogHelper.GetLogger(scope);

            if (logManager is null)
                return;

            logManager.WriteToAllLogs((int)LogLevel.Error, $"Password hiding error - {e}");
        }

        /// <summary>
        /// Disconnect comes before Dispose; the field is nulled so that later checks see there is
        /// no receiver. It runs under the lock that guards the replacement of the receiver.
        /// </summary>
        private void DisposeBrokerReceiver()
        {
            lock (_lockBrokerReceiver)
            {
                _brokerReceiver?.Disconnect();
                _brokerReceiver?.Dispose();
                _brokerReceiver = null;
            }
        }

        /// <summary>
        /// New params are stored before CreateBrokerReceiver runs, so the rebuilt receiver uses
        /// them, and that call also disposes the old receiver. When RabbitMQ is disabled, the old
        /// receiver is only disposed.
        /// </summary>
        public void UpdateConfig(RabbitMQConnectionParams connectionParams)
        {
            using var scope = _container.BeginLifetimeScope();
            var config = scope.Resolve<Configurator<ConfigInstance>>();
            var logManager = LogHelper.GetLogger(scope);

            _rabbitMQConnectionParams = connectionParams;

            if (config.Config.IsRabbitMQEnabled)
            {
                logManager?.WriteDBLog((int)LogLevel.Debug, $"Invoking creating new brocker (data) receiver");
                CreateBrokerReceiver();
                logManager?.WriteDBLog((int)LogLevel.Debug, $"Exited creating new brocker (data) receiver");

                return;
            }

            logManager?.WriteDBLog((int)LogLevel.Debug, $"Broker (data) connection is disabled. Making sure it is disposed.");
            DisposeBrokerReceiver();
        }
    }
}
