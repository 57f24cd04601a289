/*
 * Answers healthcheck requests that arrive on a RabbitMQ broadcast channel. Each message is
 * acknowledged, validated, optionally delayed by a random interval, handed to a separate
 * request-runner process over a named pipe, and answered with an Ok or Error broadcast response.
 * Start, CheckConnection, OnConcurrencyChanged and UpdateConfig all go through
 * CreateBroadcastReceiver, which tears down any existing receiver under a lock and builds a new
 * one only while RabbitMQ is enabled in config. Each method opens its own Autofac lifetime scope
 * from the shared container to read config and resolve helpers. Dispose raises a flag that later
 * rebuilds and message handlers stop at, then clears the container.
 */
using Autofac;
using ConfigManager;
using IPCommunicator.Interfaces;
using IPCommunicator.Models;
using LogCmdlet.API.Enums;
using LogCmdlet.API.Interfaces;
using NetConnectors.Communication.Enums;
using NetConnectors.Communication.Interfaces;
using NetConnectors.Communication.Models;
using NetConnectors.Extensions;
using NetConnectors.Helpers;
using NetConnectors.IPC.Interfaces;
using Newtonsoft.Json;
using RabbitMQOperator.Communication;
using RabbitMQOperator.Communication.Enums;
using RabbitMQOperator.Entities;
using RabbitMQOperator.Interfaces;
using SharedModels;
using SharedModels.Entities;
using SharedModels.Enums;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace NetConnectors.Communication
{
    /// <summary>
    /// Holds at most one broadcast receiver at a time in _broadcastReceiver. Every handled message
    /// gets its own scope, pipe and runner process.
    /// </summary>
    internal class RabbitMQBroadcastWorker : IRabbitMQWorker
    {
        private const string WorkerType = "Broadcast";
        /// <summary>
        /// One value serves two purposes: it is passed to the runner as a process argument, and it
        /// sets the pipe wait. TimeSpan.FromMinutes(1) gives 60 seconds.
        /// </summary>
        private const ushort PowerShellRunnerTimeoutMin = 1;
        /// <summary>
        /// Set to true only in Dispose and never cleared. CreateBroadcastReceiver and the message
        /// handlers check it before doing work.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// Root Autofac container. Dispose sets it to null, and WriteBroadcastLog checks for that
        /// before opening a scope.
        /// </summary>
        private IContainer _container;
        /// <summary>
        /// Guards every replacement and disposal of _broadcastReceiver.
        /// </summary>
        private readonly object _lockReceiver = new object();
        /// <summary>
        /// This single static Random is shared by every handler. Random is not thread-safe, so
        /// each call to Next takes a lock on it.
        /// </summary>
        private static Random _random = new Random();
        /// <summary>
        /// Replaced by UpdateConfig. It is read each time a receiver or a response sender is built,
        /// so new values apply from the next build onward.
        /// </summary>
        private RabbitMQConnectionParams _rabbitMQConnectionParams;
        /// <summary>
        /// Null before Start, after DisposeReceiver, and whenever the last rebuild found RabbitMQ
        /// disabled.
        /// </summary>
        private IReceiver<ReceiveMessageArgs> _broadcastReceiver;

        /// <summary>
        /// Returns whatever parameters UpdateConfig last stored, or the constructor's value if
        /// UpdateConfig was never called.
        /// </summary>
        public RabbitMQConnectionParams ConnectionParams
        {
            get => _rabbitMQConnectionParams;
        }

        /// <summary>
        /// Only stores its arguments; nothing connects until Start is called.
        /// </summary>
        public RabbitMQBroadcastWorker(IContainer container, RabbitMQConnectionParams rabbitMQConnectionParams)
        {
            _container = container;
            _rabbitMQConnectionParams = rabbitMQConnectionParams;
        }

        /// <summary>
        /// Starts receiving. If RabbitMQ is disabled in config, this leaves no receiver.
        /// </summary>
        public void Start()
        {
            CreateBroadcastReceiver();
        }

        /// <summary>
        /// Rebuilds the receiver only when it is missing or reports IsOpen false. When RabbitMQ is
        /// disabled in config this does nothing, even if a receiver still exists.
        /// </summary>
        public void CheckConnection()
        {
            using var scope = _container.BeginLifetimeScope();
            var config = scope.Resolve<Configurator<ConfigInstance>>();

            if (config.Config.IsRabbitMQEnabled)
            {
                if (_broadcastReceiver == null)
                {
                    WriteBroadcastLog(LogLevel.Off, $"receiver is null while checking connection. Creating it back.", ReflectionHelper.GetFullMethodName());
                    CreateBroadcastReceiver();
                }
                else
                {
                    if (!_broadcastReceiver.IsOpen)
                    {
                        WriteBroadcastLog(LogLevel.Off, $"receiver is not open while checking connection. Creating it back.", ReflectionHelper.GetFullMethodName());
                        CreateBroadcastReceiver();
                    }
                }
            }
        }

        /// <summary>
        /// Drops the current receiver and builds a new one through CreateBroadcastReceiver, which
        /// also reads the enabled flag from config.
        /// </summary>
        public void OnConcurrencyChanged(ushort newConcurrencyValue)
        {
            if (_broadcastReceiver != null)
            {
                DisposeReceiver();
            }

            CreateBroadcastReceiver();
        }

        /// <summary>
        /// The single place a receiver is built. It first disposes any existing receiver, so a call
        /// made while RabbitMQ is disabled only removes the receiver; UpdateConfig relies on this.
        /// Exceptions are logged as Fatal and not rethrown, so a later CheckConnection can retry if
        /// the receiver is left null or not open.
        /// </summary>
        private void CreateBroadcastReceiver()
        {
            // Returns before opening a scope, because Dispose sets _container to null.
            if (_isDisposed)
            {
                return;
            }

            using var scope = _container.BeginLifetimeScope();
            Configurator<ConfigInstance> config = scope.Resolve<Configurator<ConfigInstance>>();

            try
            {
                // The lock covers the swap of the receiver; DisposeReceiver takes the same lock
                // when it is called from Dispose or OnConcurrencyChanged.
                lock (_lockReceiver)
                {
                    // DisposeReceiver locks _lockReceiver again. C# locks are reentrant on the
                    // same thread, so this nested lock does not block.
                    if (_broadcastReceiver != null)
                    {
                        WriteBroadcastLog(LogLevel.Off, $"receiver is not null, disposing it first");
                        DisposeReceiver();
                    }

                    // A Dispose that ran while this call waited for the lock leaves no receiver.
                    if (_isDisposed)
                    {
                        return;
                    }

                    // Checked after the old receiver is gone, so a disabled config ends with no
                    // receiver rather than a stale one.
                    if (!config.Config.IsRabbitMQEnabled)
                    {
                        WriteBroadcastLog(LogLevel.Info, $"RabbitMQ is not enabled in config file (IsRabbitMQEnabled = false). Skiping.");
                        return;
                    }

                    WriteBroadcastLog(LogLevel.Off, $"Subscribing on received broadcast event (LorneTix dashboard status responder)");

                    // ILogManager is resolved from the root container, not from this method's
                    // scope, which is disposed when the method returns while the receiver lives
                    // on.
                    _broadcastReceiver = new RabbitMQReceiver(_rabbitMQConnectionParams, CommunicationType.Broadcast, _container.Resolve<ILogManager>());

                    // The handlers are attached before Run, so messages delivered as soon as the
                    // receiver starts reach them.
                    _broadcastReceiver.OnRequestReceived += BrokerReceiver_RequestReceived;
                    _broadcastReceiver.OnError += OnBrokerError;
                    _broadcastReceiver.OnInfo += OnBrokerInfo;

                    _broadcastReceiver.Run();
                }
            }
            catch (Exception ex)
            {
                // GetLogger may return null; in that case the error is dropped.
                LogHelper.GetLogger(scope)?.WriteToAllLogs((int)LogLevel.Fatal, $"Error creating Broadcast receiver: {ex.Message}");
            }
        }

        private void OnBrokerInfo(object sender, string e)
        {
            WriteBroadcastLog(LogLevel.Info, $"Broadcast info at '{sender}' - '{e}'");
        }

        private void OnBrokerError(object sender, string e)
        {
            WriteBroadcastLog(LogLevel.Error, $"Broadcast error at '{sender}' - '{e}'");
        }

        /// <summary>
        /// async void because it is an event handler; ExecuteRequest wraps its work in its own
        /// try/catch.
        /// </summary>
        private async void BrokerReceiver_RequestReceived(object sender, ReceiveMessageArgs e)
        {
            // After Dispose the container is gone; the message is left to the closed channel,
            // which gives it back to the broker.
            if (_isDisposed)
            {
                return;
            }

            WriteBroadcastLog(LogLevel.Off, $"received message");

            await ExecuteRequest(e);
        }

        /// <summary>
        /// Processes incoming broadcast message from LorneTix system dashboard getting healthcheck status of the managed system
        /// </summary>
        private async Task ExecuteRequest(ReceiveMessageArgs e)
        {
            // The scope lives until the request ends, across the awaits below. Objects resolved
            // from it, such as the process proxy, belong to this one request.
            using var scope = _container.BeginLifetimeScope();
            var config = scope.Resolve<Configurator<ConfigInstance>>();
            var methodName = ReflectionHelper.GetFullMethodName();

            // The try covers the Ack and the NAck too: on a channel that is closing they throw,
            // and the broker puts the message back by itself.
            try
            {
                // NAck returns the message to the broker instead of acknowledging it.
                if (_isDisposed)
                {
                    WriteBroadcastLog(LogLevel.Warning, $"request was received, but disposed flag is up. Connector refuses to handle this message and tries to send NAck.", methodName);
                    e.NAck();
                    return;
                }

                WriteBroadcastLog(LogLevel.Off, $"Processing broadcast healthcheck request. Firstly sending ACK (no sense to hold it till the end)", methodName);

                // The Ack comes before any processing, so a later failure never causes redelivery.
                // Failures handled below send an Error response instead; the outer catch sends
                // none.
                e.Ack();

                var paramBuilder = scope.Resolve<IRequestParamCreator>().GetBuilder(e.Message);

                RequestParams requestParams = paramBuilder
                    .SetQueueName(e.ReplyToUrl)
                    .SetTypeID(e.TypeId)
                    .SetCorrelationID(e.CorrelationId)
                    .Build();

                // The runner and every log line for this request are tagged with this id. A new
                // GUID is used when the request parameters carry none.
                var requestGUID = requestParams.RequestId ?? Guid.NewGuid().ToString();

                WriteBroadcastLog(LogLevel.Off, $"received request: Openration {e.Operation}, Assigned requestGUID is '{requestGUID}', ReplyToUrl = {e.ReplyToUrl ?? String.Empty}", methodName, requestGUID);

                string maskedJson;
                // OnError is subscribed only around HidePassword and removed before the hider is
                // disposed. Logs use maskedJson, not the raw message.
                using (var passwordHider = scope.Resolve<IJSONHidePassword>())
                {
                    passwordHider.OnError += PasswordHider_OnError;

                    maskedJson = passwordHider.HidePassword(e.Message, Newtonsoft.Json.Formatting.None, PasswordBehavior.Hide);

                    WriteBroadcastLog(LogLevel.Info, maskedJson, methodName, requestGUID);

                    passwordHider.OnError -= PasswordHider_OnError;
                }

                // Validation deserializes the raw message but logs only the masked copy on
                // failure.
                if (!ValidateBroadcastRequest(e.Message, maskedJson, out var broadcastRequest))
                {
                    WriteBroadcastLog(LogLevel.Error, $"going to send broadcast failure response", methodName, requestGUID);

                    // When the JSON does not deserialize, broadcastRequest is null here, and the
                    // reply goes out without the ids.
                    SendBroadcastResponse(broadcastRequest, BroadcastResultType.Error, $"Broadcast request if wrongly formatted and cannot be processed.");
                    return;
                }

                WriteBroadcastLog(LogLevel.Off, $"Broadcast message validated, proceeding", methodName, requestGUID);

                // With this setting on, every valid request is answered Ok at once, without
                // starting a runner.
                if (config.Config.DisableManSysHealthcheckRequests)
                {
                    WriteBroadcastLog(LogLevel.Off, $"DisableManSysHealthcheckRequests is set to true. Skipping healthcheck request processing", methodName, requestGUID);

                    WriteBroadcastLog(LogLevel.Off, $"sending SUCCESS broadcast response", methodName, requestGUID);

                    SendBroadcastResponse(broadcastRequest, BroadcastResultType.Ok);
                    return;
                }

                int randomWaitTimeMS;
                // Random.Next(1, 5000) returns 1 to 4999. For example, a draw of 2300 delays this
                // request by about 2.3 seconds before the runner starts, spreading load on the
                // target system.
                lock (_random)
                {
                    randomWaitTimeMS = _random.Next(1, 5000);
                }

                WriteBroadcastLog(LogLevel.Off, $"Generated '{randomWaitTimeMS} ms.' random wait interval for awaiting to offload target system", methodName, requestGUID);

                await Task.Delay(randomWaitTimeMS);

                WriteBroadcastLog(LogLevel.Off, $"Wait interval finished. Proceeding.", methodName, requestGUID);

                var operation = e.Operation;
                var executingDirectory = GetExecutingDirectoryName();
                // A fresh pipe name for each request. The same string is passed as the runner's
                // first argument and to RequestProcessing, so both sides meet on that one pipe.
                var pipeName = Guid.NewGuid().ToString();

                // Eight space-separated positional values: pipe name, log level, connector name,
                // timeout in minutes, log size, assembly directory, request id and operation.
                // Reordering them moves each value to a different slot.
                var processArgsString = string.Format("{0} {1} {2} {3} {4} {5} {6} {7}", pipeName, config.Config.LogLevel, config.Config.ConnectorName.ToConsoleString(),
                    PowerShellRunnerTimeoutMin, config.Config.LogSize, executingDirectory.ToConsoleString(), requestGUID, operation.ToConsoleString());

                // Serialized to JSON as the MessageInfo header. The runner gets these settings
                // this way, alongside the raw message body.
                var ipHeader = new IPHeaderParams
                {
                    ConnectorOperation = operation,
                    MinLogLevel = config.Config.LogLevel,
                    RequestID = requestGUID,
                    ConnectorName = config.Config.ConnectorName,
                    SaveSimulationRequest = config.Config.IsSaveRequestEnabled,
                    BatchSize = config.Config.SearchResponseBatchSize,
                    RequestParams = requestParams,
                    IsStatusLogEnabled = config.Config.IsStatusLogEnabled
                };

                WriteBroadcastLog(LogLevel.Off, $"prepared iPHeader to pass to Request runner '{ipHeader}'", methodName, requestGUID);

                // Data carries the original message, not the masked copy.
                var messageInfo = new MessageInfo
                {
                    Data = e.Message,
                    Header = JsonConvert.SerializeObject(ipHeader)
                };

                using var processProxy = scope.Resolve<IProcessProxy>();

                WriteBroadcastLog(LogLevel.Off, $"starting request runner by path = {config.Config.RequestRunnerPath}, with args={processArgsString}", methodName, requestGUID);

                // The runner process is started before the pipe request is made, so it can open
                // its end of the pipe.
                processProxy.Start(processArgsString, config.Config.RequestRunnerPath);

                var pipesClient = scope.Resolve<IPipesClient>();
                var runnerTimeout = TimeSpan.FromMinutes(PowerShellRunnerTimeoutMin);

                WriteBroadcastLog(LogLevel.Off, $"starting request runner (awaiting max: '{runnerTimeout.TotalSeconds} sec.')", methodName, requestGUID);

                // A null result is treated below as a crash or a timeout; the pipe wait is capped
                // at runnerTimeout.
                var runnerResponse = await pipesClient.RequestProcessing(messageInfo, runnerTimeout, pipeName);

                WriteBroadcastLog(LogLevel.Off, $"runner finished working, collecting response", methodName, requestGUID);

                PowerShellExecutionResult executionResult = null;
                string errorString = null;
                if (runnerResponse != null)
                {
                    // The runner's reply is read as a PowerShellExecutionResult. Any entry in
                    // ErrorMessages turns the answer into Error.
                    executionResult = JsonConvert.DeserializeObject<PowerShellExecutionResult>(runnerResponse.Data);

                    if (executionResult.ErrorMessages.Count > 0)
                    {
                        // For example, the messages "a" and "b" become "a || b", which is sent as
                        // lastError.
                        errorString = string.Join(" || ", executionResult.ErrorMessages);

                        WriteBroadcastLog(LogLevel.Off, $"sending FAILURE broadcast response", methodName, requestGUID);

                        SendBroadcastResponse(broadcastRequest, BroadcastResultType.Error, errorString);
                        return;
                    }

                    WriteBroadcastLog(LogLevel.Off, $"sending SUCCESS broadcast response", methodName, requestGUID);

                    SendBroadcastResponse(broadcastRequest, BroadcastResultType.Ok);
                }
                else
                {
                    // No response from the runner also becomes an Error reply, and it is also
                    // written to all logs.
                    errorString = "runnerResponse was null. Request runner crashed or operation timeout was reached.";

                    WriteBroadcastLog(LogLevel.Error, errorString, methodName, requestGUID, true);

                    WriteBroadcastLog(LogLevel.Off, $"sending FAILURE broadcast response", methodName, requestGUID);

                    SendBroadcastResponse(broadcastRequest, BroadcastResultType.Error, errorString);
                }
            }
            catch (Exception ex)
            {
                // Logged to all logs. No broadcast response is sent from here, and a message that
                // was already acknowledged is not redelivered.
                WriteBroadcastLog(LogLevel.Fatal, $"Exception while handling LorneTix request {ex}", methodName, writeToAllLogs: true);
            }
        }

        /// <summary>
        /// Builds and sends one reply. The null-conditional reads let a null or partial request
        /// still produce a reply with empty ids. lastError is filled only for Error results.
        /// </summary>
        private void SendBroadcastResponse(BroadcastRequest broadcastRequest, BroadcastResultType broadcastResult, string errorMessage = "")
        {
            BroadcastConnectorResponse broadcastConnectorResponse = new BroadcastConnectorResponse()
            {
                connectorId = broadcastRequest?.managedSystem?.connectorId,
                managedSystemId = broadcastRequest?.managedSystem?.id,
                status = broadcastResult,
                // zzz gives an offset such as +05:30; its colon is dropped for the +0530 form.
                date = DateTime.Now.ToString("yyyy-MM-dd'T'HH\\:mm\\:ss.fffzzz").Remove(26, 1),
                host = ConnectorApplication.GetHostAddress(),
                applicationId = ConnectorApplication.GetApplicationID(),
                lastError = broadcastResult == BroadcastResultType.Error ? errorMessage : ""
            };

            // A new sender is built for each reply from the current connection parameters and
            // disposed in finally. An exception from SendRequest propagates to the caller.
            var sender = new RabbitMQBroadcastSender(_rabbitMQConnectionParams, _container.Resolve<ILogManager>());

            try
            {
                var serializedResult = JsonConvert.SerializeObject(broadcastConnectorResponse);

                WriteBroadcastLog(LogLevel.Off, $"sending broadcast response - '{serializedResult}'");

                sender.SendRequest(serializedResult);
            }
            finally
            {
                sender?.Dispose();
            }
        }

        /// <summary>
        /// The directory holding the running assembly; it is passed to the runner as an argument.
        /// </summary>
        private string GetExecutingDirectoryName()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Opens its own scope because it runs as an event callback from the password hider. Errors
        /// are written to all logs, not just the DB log.
        /// </summary>
        private void PasswordHider_OnError(object sender, string e)
        {
            using var scope = _container.BeginLifetimeScope();
            var logger = LogHelper.GetLogger(scope);

            if (logger == null)
                return;

            logger.WriteToAllLogs((int)LogLevel.Error, $"password hiding error at Broadcast connection manager - {e}");
        }

        /// <summary>
        /// The new parameters are stored before the rebuild, so the receiver built here uses them.
        /// Both branches call CreateBroadcastReceiver: when RabbitMQ is disabled, that call only
        /// disposes the existing receiver.
        /// </summary>
        public void UpdateConfig(RabbitMQConnectionParams connectionParams)
        {
            using var scope = _container.BeginLifetimeScope();
            var config = scope.Resolve<Configurator<ConfigInstance>>();
            var oldConnectionParams = _rabbitMQConnectionParams;
            _rabbitMQConnectionParams = connectionParams;

            if (config.Config.IsRabbitMQEnabled)
            {
                WriteBroadcastLog(LogLevel.Off, $"invoking creating new 'Broadcast' receiver");
                CreateBroadcastReceiver();
                WriteBroadcastLog(LogLevel.Off, $"exited creating new 'Broadcast' receiver");
            }
            else
            {
                WriteBroadcastLog(LogLevel.Off, $"connection is disabled. Making sure it is disposed.");
                CreateBroadcastReceiver();
            }
        }

        /// <summary>
        /// Order matters: the flag is raised, then the receiver is torn down, and the container is
        /// cleared last. The last log line therefore still finds a container.
        /// </summary>
        public void Dispose()
        {
            using var scope = _container.BeginLifetimeScope();
            WriteBroadcastLog(LogLevel.Off, $"disposing Broadcast reciever");
            // The flag is up before the receiver goes and the container is cleared, so handlers
            // and receiver rebuilds that come later stop at it.
            _isDisposed = true;
            DisposeReceiver();
            WriteBroadcastLog(LogLevel.Off, $"disposed Broadcast reciever");
            _container = null;
        }

        /// <summary>
        /// Disconnects and disposes the receiver, then nulls the field, all under the receiver
        /// lock. A concurrent rebuild therefore never sees a half-disposed receiver.
        /// </summary>
        private void DisposeReceiver()
        {
            lock (_lockReceiver)
            {
                _broadcastReceiver?.Disconnect();
                _broadcastReceiver?.Dispose();
                _broadcastReceiver = null;
            }
        }

        /// <summary>
        /// Private instance method for logging of the Broadcast worker - writes to the DB log when status logging is enabled, or to all logs when requested
        /// </summary>
        /// <param name="writeToAllLogs">sets if this message must warn devs about non-working network share or dabase. write it ONLY IF it is important</param>
        private void WriteBroadcastLog(LogLevel logLevel, string message, string methodName = null, string requestID = null, bool writeToAllLogs = false)
        {
            // Empty messages are skipped before any scope is opened.
            if (String.IsNullOrEmpty(message))
                return;

            methodName = methodName ?? ReflectionHelper.GetFullMethodName(2);

            // A handler that goes on after Dispose finds no container, and its entries are dropped.
            using var scope = _container?.BeginLifetimeScope();
            if (scope == null)
                return;

            var logger = LogHelper.GetLogger(scope);
            var config = scope.Resolve<Configurator<ConfigInstance>>();

            // writeToAllLogs bypasses the IsStatusLogEnabled check. Otherwise an entry reaches
            // only the DB log, and only when status logging is on; a null logger drops it either
            // way.
            if (writeToAllLogs)
            {
                if (logger == null)
                    return;

                logger.WriteToAllLogs(logLevel.ToInt32(), $"Broadcast - {message}", methodName, requestID);
            }
            else
            {
                if (config.Config.IsStatusLogEnabled == true)
                {
                    if (logger == null)
                        return;

                    logger.WriteDBLog(logLevel.ToInt32(), $"Broadcast - {message}", methodName, requestID);
                }
            }
        }

        /// <summary>
        /// Returns false rather than throwing when the JSON is malformed, managedSystem is missing,
        /// or its id or connectorId is empty. broadcastRequest may still be non-null when this
        /// returns false. A failure is logged with maskedJson, the message with its passwords
        /// masked.
        /// </summary>
        private bool ValidateBroadcastRequest(string jsonString, string maskedJson, out BroadcastRequest broadcastRequest)
        {
            // An out parameter must be assigned on every path. If deserialization throws, the
            // caller receives null.
            broadcastRequest = null;

            try
            {
                broadcastRequest = JsonConvert.DeserializeObject<BroadcastRequest>(jsonString);

                // The checks run in order: the object and managedSystem first, then id, then
                // connectorId. The first failure throws and is caught below.
                if (broadcastRequest == null || broadcastRequest.managedSystem == null)
                {
                    throw new Exception($"broadcastRequest or underlying managedSystem is null at ValidateBroadcastRequest");
                }

                if (String.IsNullOrEmpty(broadcastRequest.managedSystem.id))
                {
                    throw new Exception($"id is null at broadcastRequest.managedSystem.id.");
                }

                if (String.IsNullOrEmpty(broadcastRequest.managedSystem.connectorId))
                {
                    throw new Exception($"connectorId is null at broadcastRequest.managedSystem.id.");
                }
            }
            catch (Exception exc)
            {
                WriteBroadcastLog(LogLevel.Error, $"error while validating broadcast request - '{exc}'. Message was - '{maskedJson}'");
                return false;
            }

            return true;
        }
    }
}
