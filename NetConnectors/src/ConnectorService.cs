/*
 * Runs the connector either as a Windows service or from a console, driving one lifecycle: OnStart
 * builds the Autofac container, creates the config manager and starts a periodic connection-check
 * timer. The config manager's property-change subscriptions rebuild RabbitMQ connection parameters
 * from the whole current config and push them to IRabbitMQManager. Every handler opens a short
 * lifetime scope on the shared _container to resolve the logger and manager, so OnStart must have
 * run before any event arrives. DisposeService tears everything down once: timer, RabbitMQ
 * manager, config, then the container. It can be reached from OnStop, the finalizer or the
 * component's Disposed event.
 */
using Autofac;
using ConfigManager;
using ConfigManager.Entites;
using LogCmdlet.API.Interfaces;
using NetConnectors.Communication.Interfaces;
using NetConnectors.Helpers;
using NetConnectors.Interfaces;
using RabbitMQOperator.Entities;
using SharedModels;
using SharedModels.ConfigEntities;
using SharedModels.Enums;
using System;
using System.ComponentModel;
using System.ServiceProcess;

namespace NetConnectors
{
    /// <summary>
    /// Service host whose start and stop callbacks are also driven directly by RunAsConsole.
    /// </summary>
    public class ConnectorService : ServiceBase
    {
        /// <summary>
        /// Set once, at the start of DisposeService. The timer tick, config log handlers and
        /// UpdateRabbitMQManager return early once it is true, and the timer's finally block will
        /// not restart the timer.
        /// </summary>
        private bool _isDisposed = false; // To detect redundant calls

        /// <summary>
        /// Root container built in OnStart. Handlers open their own lifetime scopes on it, and it
        /// is disposed and set to null last in DisposeService.
        /// </summary>
        internal Autofac.IContainer _container;
        /// <summary>
        /// Resolved in CreateConfigManager and set to null on dispose; the timer tick recreates it
        /// if it finds it null.
        /// </summary>
        private Configurator<ConfigInstance> _config;
        /// <summary>
        /// Resolved from the root container rather than a scope, so it outlives the using block in
        /// OnStart.
        /// </summary>
        private ITimer _connectionCheckTimer;
        /// <summary>
        /// Timestamp of app start, needed for troubleshoot purposes
        /// </summary>
        private readonly DateTime _connectorStartTime;

        /// <summary>
        /// Designer container, disposed in Dispose(bool).
        /// </summary>
        private System.ComponentModel.IContainer components;
        
        /// <summary>
        /// Hooking Disposed means disposing the component also runs the service teardown, even if
        /// OnStop never ran.
        /// </summary>
        public ConnectorService()
        {
            InitializeComponent();
            this._connectorStartTime = DateTime.Now;
            this.Disposed += ConnectorService_Disposed;
        }

        /// <summary>
        /// Unsubscribes itself after teardown. A repeated DisposeService call returns at the
        /// _isDisposed check.
        /// </summary>
        private void ConnectorService_Disposed(object sender, EventArgs e)
        {
            DisposeService();
            this.Disposed -= ConnectorService_Disposed;
        }

        /// <summary>
        /// Runs the same start and stop path without the service control manager. Console.ReadLine
        /// blocks until a line is entered, not a single key.
        /// </summary>
        public void RunAsConsole(string[] args = null)
        {
            OnStart(args);

            Console.WriteLine("Press any key to exit...");
            Console.ReadLine();

            OnStop();
        }

        /// <summary>
        /// Order matters: the container must exist before CreateConfigManager resolves from it. The
        /// config manager builds the initial RabbitMQ connections before the timer starts checking
        /// them.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            _container = AutofacContainerBuilder.BuildContainer();

            #region Start service

            using (var scope = _container.BeginLifetimeScope())
            {
                ILogManager mgr = scope.GetLogger();

                // The code treats a null logger as possible, so every log call here is guarded.
                mgr?.WriteDBLog((int)LogLevel.Info, "Starting service");

                if(mgr != null)
                {
                    mgr.WriteDBLog((int)LogLevel.Info, $"Config path = '{Constants.ConfigPath}'");
                }

                CreateConfigManager();            

                #region Connection timeout

                _connectionCheckTimer = _container.Resolve<ITimer>();

                _connectionCheckTimer.Tick += _connectionCheckTimer_Elapsed;
                _connectionCheckTimer.Start();

                #endregion
            }

            #endregion
        }

        /// <summary>
        /// The error handler is always attached, while the debug-log handler is attached only if
        /// the configured level is Debug. LogLevelChanged toggles it later.
        /// </summary>
        private void CreateConfigManager()
        {
            _config = _container.Resolve<Configurator<ConfigInstance>>();

            using (var scope = _container.BeginLifetimeScope())
            {
                ILogManager mgr = scope.GetLogger();

                _config.OnConfigError += _config_OnConfigError;

                if (_config.Config.LogLevel == (int)LogLevel.Debug)
                {
                    _config.OnDebugLog += _config_OnDebugLog;
                }

                _config.OnPropertyChanged(prop => prop.LogLevel).Subscribe(LogLevelChanged);

                // Connections are built once from the initial config before the parameter-change
                // subscriptions exist, so startup does not depend on a change event.
                UpdateRabbitMQManager();

                // Queue changes go to UpdateRabbitMQManager (UpdateConnections). Every other
                // RabbitMQ setting goes to RabbitMQParamChanged (UpdateConfig); the port and TLS
                // flag go through small adapters because their values are ushort and bool.
                _config.OnPropertyChanged(prop => prop.IsRabbitMQEnabled).Subscribe(IsRabbitMQEnabledChanged);
                _config.OnPropertyChanged(prop => prop.RabbitMQHost).Subscribe(RabbitMQParamChanged);
                _config.OnPropertyChanged(prop => prop.RabbitMQPassword).Subscribe(RabbitMQParamChanged);
                _config.OnPropertyChanged(prop => prop.RabbitMQPort).Subscribe(RabbitMQPortChanged);
                _config.OnPropertyChanged(prop => prop.RabbitMQUsername).Subscribe(RabbitMQParamChanged);
                _config.OnPropertyChanged(prop => prop.RabbitMQVhost).Subscribe(RabbitMQParamChanged);
                _config.OnPropertyChanged(prop => prop.IsTLSEnabled).Subscribe(RabbitMQFlagChanged);
                _config.OnPropertyChanged(prop => prop.RabbitMQQueues).Subscribe(OnQueueChanged);
            }            
        }

        private void OnQueueChanged(ConfigCollection<RabbitMQQueue> obj)
        {
            UpdateRabbitMQManager();
        }

        /// <summary>
        /// Builds connection parameters from the full current config, not just the changed
        /// property, and hands the manager the root container before calling UpdateConnections.
        /// </summary>
        private void UpdateRabbitMQManager()
        {
            if (_isDisposed)
            {
                return;
            }

            using (var scope = _container.BeginLifetimeScope())
            {
                var builder = scope.Resolve<RabbitMQOperator.Interfaces.IRabbitMQConnectionParamsBuilder>();

                builder.SetConfig(_config.Config);

                var connectionParams = builder.Build();

                var rabbitmq = scope.Resolve<IRabbitMQManager>();
                rabbitmq.SetContainer(_container);
                rabbitmq.UpdateConnections(connectionParams);
            }
        }

        /// <summary>
        /// Forwards config-manager debug messages to the DB log at Debug level, keeping the source
        /// name from the record.
        /// </summary>
        private void _config_OnDebugLog(object sender, LogRecordEntity recordEntity)
        {
            if (_isDisposed)
            {
                return;
            }

            using (var scope = _container.BeginLifetimeScope())
            {
                ILogManager mgr = scope.GetLogger();

                if (mgr == null)
                {
                    return;
                }

                mgr.WriteDBLog((int)LogLevel.Debug, $"Config debug log: '{recordEntity.Message}'", recordEntity.SourceName);
            }
        }

        /// <summary>
        /// Config errors go to every log at Error level, with the exception text included.
        /// </summary>
        private void _config_OnConfigError(object sender, LogRecordEntity recordEntity)
        {
            if (_isDisposed)
            {
                return;
            }

            using (var scope = _container.BeginLifetimeScope())
            {
                ILogManager mgr = scope.GetLogger();

                if (mgr == null)
                {
                    return;
                }

                mgr.WriteToAllLogs((int)LogLevel.Error, $"Config handler error: '{recordEntity.Message}'. Exception - '{recordEntity.Exception}'", recordEntity.SourceName);
            }            
        }

        /// <summary>
        /// Runs on each timer tick: recreates the config manager if it is missing, optionally logs
        /// uptime, then asks the RabbitMQ manager to check its connection.
        /// </summary>
        private void _connectionCheckTimer_Elapsed(object sender, EventArgs e)
        {
            if (_isDisposed)
            {
                return;
            }

            using (var scope = _container.BeginLifetimeScope())
            {
                ILogManager mgr = scope.GetLogger();

                var rabbitmq = scope.Resolve<IRabbitMQManager>();

                try
                {
                    // The timer is stopped while the check runs so that a slow check cannot
                    // overlap the next tick. The finally block restarts it after every return or
                    // exception, unless the service was stopped meanwhile.
                    _connectionCheckTimer.Stop();

                    if (_config == null)
                    {
                        mgr?.WriteDBLog((int)LogLevel.Warning, "Config manager is null at timer check. Creating it back.");

                        // CreateConfigManager also calls UpdateRabbitMQManager, so recreating the
                        // config rebuilds the RabbitMQ connections as well.
                        CreateConfigManager();

                        mgr?.WriteDBLog((int)LogLevel.Debug, $"Exiting CreateConfigManager at timer.");
                    }

                    // Uptime is shown as components. For example, 90061 seconds since start logs
                    // as "1 d. 1 h. 1 m. 1 s.".
                    var timePassedSinceStart = DateTime.Now - _connectorStartTime;

                    if (this._config.Config.IsStatusLogEnabled)
                    {
                        mgr?.WriteDBLog((int)LogLevel.Debug, $"Checking connection statuses. Connector uptime {timePassedSinceStart.Days} d. {timePassedSinceStart.Hours} h. {timePassedSinceStart.Minutes} m. {timePassedSinceStart.Seconds} s.");
                    }
                    rabbitmq.CheckConnection();
                    // The return still runs the finally block, so the timer is restarted on
                    // success too.
                    return;
                }
                catch (Exception ex)
                {
                    // Any failure, including one from recreating the config, is logged as Critical
                    // and swallowed, so the timer keeps running.
                    mgr?.WriteToAllLogs((int)LogLevel.Critical, $"Error while checking/opening connection - '{ex}'");
                    return;
                }
                finally
                {
                    if (!_isDisposed)
                    {
                        // Null-conditional because DisposeService sets the timer field to null.
                        _connectionCheckTimer?.Start();
                    }
                }
            }            
        }

        /// <summary>
        /// The port value is discarded; with a null argument the debug log reads "changed to ''".
        /// </summary>
        private void RabbitMQPortChanged(ushort obj)
        {
            RabbitMQParamChanged(null);
        }

        private void RabbitMQFlagChanged(bool obj)
        {
            RabbitMQParamChanged(null);
        }

        /// <summary>
        /// Unlike UpdateRabbitMQManager, this calls UpdateConfig on the manager. The argument is
        /// only used in the log message, and parameters are rebuilt from the whole config.
        /// </summary>
        private void RabbitMQParamChanged(string obj)
        {
            using (var scope = _container.BeginLifetimeScope())
            {
                var rabbitMQManager = scope.Resolve<IRabbitMQManager>();

                ILogManager mgr = scope.GetLogger();

                mgr?.WriteDBLog((int)LogLevel.Debug, $"One of RabbitMQ params changed to '{obj}'. Re-creating connections.");

                var builder = scope.Resolve<RabbitMQOperator.Interfaces.IRabbitMQConnectionParamsBuilder>();

                builder.SetConfig(_config.Config);

                var connectionParams = builder.Build();

                rabbitMQManager.UpdateConfig(connectionParams);
            }
        }
        
        private void IsRabbitMQEnabledChanged(bool isEnabled)
        {
            // do the same logic as in any other property changed
            RabbitMQParamChanged(null);
        }

        /// <summary>
        /// A non-Debug level detaches the debug-log handler. Debug attaches it only when the logger
        /// does not already report Debug. For example, a change to Debug while the logger reports
        /// Info subscribes the handler. Here the logger is disposed by the using block, unlike the
        /// other handlers.
        /// </summary>
        private void LogLevelChanged(int newLogLevel)
        {
            using (var scope = _container.BeginLifetimeScope())
            {
                using (var mgr = scope.GetLogger())
                {                  
                    try
                    {
                        if (mgr != null)
                        {
                            mgr.WriteDBLog((int)LogLevel.Debug, $"Entered {nameof(LogLevelChanged)} with new value '{newLogLevel}'.");
                        }

                        if (newLogLevel != (int)LogLevel.Debug)
                        {
                            this._config.OnDebugLog -= this._config_OnDebugLog;

                            if (mgr != null)
                            {
                                mgr.WriteDBLog((int)LogLevel.Debug, $"Unsubscribed service from OnDebugLog.");
                            }
                        }
                        else if (newLogLevel == (int)LogLevel.Debug && mgr.GetLogLevel() != (int)LogLevel.Debug)
                        {
                            if (mgr != null)
                            {
                                mgr.WriteDBLog((int)LogLevel.Info, $"As cur log level is '{mgr.GetLogLevel()}' and new level is '{newLogLevel}' (debug) - let's subscribe to log manager debug events");
                            }

                            this._config.OnDebugLog += _config_OnDebugLog;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (mgr != null)
                        {
                            mgr.WriteToAllLogs((int)LogLevel.Error, $"Error while setting log level - '{ex}'");
                        }
                    }

                    if(mgr == null)
                    {
                        return;
                    }

                    mgr.WriteDBLog((int)LogLevel.Info, $"Log level is set to '{newLogLevel}' - exiting {nameof(LogLevelChanged)}");
                }                
            }
            return;
        }

        private void OnBrokerInfo(object sender, string e)
        {
            using (var scope = _container.BeginLifetimeScope())
            {                 
                ILogManager mgr = scope.GetLogger();

                if(mgr == null)
                {
                    return;
                }

                mgr.WriteDBLog((int)LogLevel.Info, $"Broker info at '{sender}' - '{e}'");
            }                       
        }

        private void OnBrokerError(object sender, string e)
        {
            using (var scope = _container.BeginLifetimeScope())
            {
                ILogManager mgr = scope.GetLogger();

                if (mgr == null)
                {
                    return;
                }

                mgr.WriteToAllLogs((int)LogLevel.Error, $"Broker error at '{sender}' - '{e}'");
            }
        }

        /// <summary>
        /// Service stop and console exit share the same teardown.
        /// </summary>
        protected override void OnStop()
        {
            DisposeService();
        }

        /// <summary>
        /// Finalizer path; the _isDisposed flag keeps a teardown that already ran from repeating.
        /// </summary>
        ~ConnectorService()
        {
            DisposeService();
        }
        
        /// <summary>
        /// The flag is set before anything else, so a tick finishing meanwhile does not restart the
        /// timer. If OnStart never built the container, nothing else is torn down.
        /// </summary>
        private void DisposeService()
        {
            if (!this._isDisposed)
            {
                this._isDisposed = true;
                
                if(_container == null)
                {
                    return;
                }
                
                using (var scope = this._container.BeginLifetimeScope())
                {
                    ILogManager mgr = scope.GetLogger();

                    if(mgr != null)
                    {
                        mgr.WriteToAllLogs((int)LogLevel.Info, $"Beginning connector service dispose. Current disposed flag is set to {_isDisposed}. Caller method is '{ReflectionHelper.GetFullMethodName(2)}'", ReflectionHelper.GetFullMethodName(1));
                    }

                    if (this._connectionCheckTimer != null)
                    {
                        if (mgr != null)
                        {
                            mgr.WriteDBLog((int)LogLevel.Debug, "Disposing connection checker");
                        }

                        // The tick handler is detached before stopping, and the field is set to
                        // null for the null-conditional restart in the tick's finally block.
                        this._connectionCheckTimer.Tick -= this._connectionCheckTimer_Elapsed;
                        this._connectionCheckTimer.Stop();
                        this._connectionCheckTimer.Dispose();
                        this._connectionCheckTimer = null;
                    }
                    else if (mgr != null)
                    {
                        mgr.WriteDBLog((int)LogLevel.Debug, "_connectionCheckTimer is already null, nothing to dispose");
                    }

                    // Resolved from a scope that is still open, so this must run before the
                    // container is disposed.
                    var rabbitmq = scope.Resolve<IRabbitMQManager>();
                    rabbitmq.Dispose();

                    if (this._config != null)
                    {
                        if (mgr != null)
                        {
                            mgr.WriteDBLog((int)LogLevel.Debug, "Disposing config");
                        }

                        this._config.Dispose();
                        this._config = null;
                    }
                    else if (mgr != null)
                    {
                        mgr.WriteDBLog((int)LogLevel.Debug, "_config is already null, nothing to dispose");
                    }

                    if (mgr != null)
                    {
                        mgr.WriteDBLog((int)LogLevel.Debug, "All objects except container are disposed. Proceeding with container and finishing operation");
                    }
                }

                // Disposed outside the using block, because the scope opened on it must end first.
                if(this._container != null)
                {
                    this._container.Dispose();
                    this._container = null;
                }
            }
        }
        
        /// <summary>
        /// Besides disposing designer components, base.Dispose raises the Disposed event, which
        /// runs ConnectorService_Disposed and so DisposeService.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        /// <summary>
        /// Sets the service name that the service control manager uses to identify this service.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "LorneTix Connector Service";
        }
    }
}
