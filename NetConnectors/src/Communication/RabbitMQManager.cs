/*
 * Keeps two sets of RabbitMQ workers in step with a list of connection parameters: data workers
 * keyed by send queue name and broadcast workers keyed by broker host, each in its own
 * case-insensitive dictionary guarded by its own lock. UpdateConnections compares the list with
 * each dictionary, disposing workers whose key is gone and building, registering and starting
 * workers for new keys through two separate builders. UpdateConfig and CheckConnection only
 * forward to workers already registered. SetContainer should run before workers are built, since
 * the stored container is handed to the builder on each build, and Dispose tears every worker down
 * once so later UpdateConnections calls do nothing.
 */
using Autofac;
using LogCmdlet.API.Interfaces;
using NetConnectors.Communication.Interfaces;
using RabbitMQOperator.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NetConnectors.Communication
{
    internal class RabbitMQManager : IRabbitMQManager
    {
        IRabbitMQWorkerBuilder _rabbitMQWorkerBuilder;
        IRabbitMQWorkerBuilder _rabbitMQBroadcastBuilder;
        IContainer _container;
        ILogManager _logManager;
        bool _isDisposed;
        /// <summary>
        /// Both dictionaries use a case-insensitive comparer, so "Orders" and "orders" share one
        /// worker; the removal step in the update methods uses the same comparer, so a case-only
        /// change keeps the existing worker.
        /// </summary>
        readonly Dictionary<string, IRabbitMQWorker> _dataWorkers = new Dictionary<string, IRabbitMQWorker>(StringComparer.CurrentCultureIgnoreCase);
        readonly Dictionary<string, IRabbitMQWorker> _broadcastWorkers = new Dictionary<string, IRabbitMQWorker>(StringComparer.CurrentCultureIgnoreCase);
        readonly object _lockDataWorkerObject = new object();
        /// <summary>
        /// Despite its name, this lock guards _broadcastWorkers.
        /// </summary>
        readonly object _lockHealthcheckWorkerObject = new object();
        public RabbitMQManager(IRabbitMQWorkerBuilder rabbitMQWorkerBuilder, IRabbitMQWorkerBuilder rabbitMQBroadcastBuilder, ILogManager logManager)
        {
            _logManager = logManager ?? throw new ArgumentNullException(nameof(logManager), "ILogManager cannot be null at RabbitMQ manager initialization");
            _logManager.WriteDBLog((int)SharedModels.Enums.LogLevel.Debug, "Starting RabbitMQManager initialization");
            _rabbitMQWorkerBuilder = rabbitMQWorkerBuilder;
            _rabbitMQBroadcastBuilder = rabbitMQBroadcastBuilder;

            // This is a reference comparison, so passing the same builder instance twice is
            // rejected; each builder is reconfigured through its setters before every Build, and
            // keeping them separate stops data and broadcast setup from sharing one object.
            if(_rabbitMQWorkerBuilder == _rabbitMQBroadcastBuilder)
            {
                throw new Exception($"References to '{nameof(rabbitMQWorkerBuilder)}' should not be the same as for '{nameof(rabbitMQBroadcastBuilder)}' in RabbitMQManager ctor");
            }
            _logManager.WriteDBLog((int)SharedModels.Enums.LogLevel.Debug, "RabbitMQManager initialization complete");
        }

        /// <summary>
        /// Call this only on first run of program
        /// </summary>
        /// <param name="connectionParams"></param>
        public void UpdateConnections(IEnumerable<RabbitMQConnectionParams> connectionParams)
        {
            if (_isDisposed)
            {
                return;
            }
            // Data and broadcast dictionaries have separate locks so updating one kind never
            // blocks callers that only need the other. A Dispose that ran while this call waited
            // for a lock leaves the workers alone.
            lock (_lockDataWorkerObject)
            {
                if (_isDisposed)
                {
                    return;
                }
                UpdateWorkerConnections(connectionParams);
            }
            lock (_lockHealthcheckWorkerObject)
            {
                if (_isDisposed)
                {
                    return;
                }
                UpdateBroadcastConnections(connectionParams);
            }
        }

        private void UpdateWorkerConnections(IEnumerable<RabbitMQConnectionParams> connectionParams)
        {
            //drop connections that are not in the list anymore
            foreach (var connectionName in _dataWorkers.Keys.Except(connectionParams.Select(c => c.SendQueueName).ToList(), StringComparer.CurrentCultureIgnoreCase).ToList())
            {
                if (_dataWorkers.TryGetValue(connectionName, out var connection))
                {
                    connection.Dispose();
                    _dataWorkers.Remove(connectionName);
                }
            }

            //add new connections
            foreach (var connectionParam in connectionParams)
            {
                // The stored key is looked up case-insensitively to recover its original spelling;
                // null means the queue is new. If two params share a send queue name, the second
                // one finds the worker built for the first and updates it instead of adding a
                // duplicate.
                var existingName = _dataWorkers.Keys.FirstOrDefault(w => string.Equals(w, connectionParam.SendQueueName, StringComparison.CurrentCultureIgnoreCase));
                if (existingName == null)
                {
                    // The builder is reconfigured for every new worker with whatever container
                    // SetContainer last stored, which is null if it was never called.
                    _rabbitMQWorkerBuilder.SetContainer(_container);
                    _rabbitMQWorkerBuilder.SetConnectionConfig(connectionParam);
                    IRabbitMQWorker worker = _rabbitMQWorkerBuilder.Build(Enums.CommunicationTypes.Data);
                    _dataWorkers.Add(connectionParam.SendQueueName, worker);
                    worker.Start();
                    continue;
                }
        
                //workers connections already exists
                if (_dataWorkers.TryGetValue(existingName, out var connection))
                {
                    // This comparison is ordinal, unlike the key lookup, so a receive queue name
                    // that differs only in case is still copied into the worker's parameters.
                    if (!string.Equals(connection.ConnectionParams.ReceiveQueueName, connectionParam.ReceiveQueueName))
                    {
                        connection.ConnectionParams.ReceiveQueueName = connectionParam.ReceiveQueueName;
                    }

                    // A prefetch change is both written into the worker's parameters and signalled
                    // through OnConcurrencyChanged, whereas a receive queue change is only
                    // written.
                    if (connection.ConnectionParams.PrefetchCount != connectionParam.PrefetchCount)
                    {
                        connection.ConnectionParams.PrefetchCount = connectionParam.PrefetchCount;
                        connection.OnConcurrencyChanged(connectionParam.PrefetchCount);
                    }
                }
            }
        }

        /// <summary>
        /// Broadcast workers are keyed by broker host, so params that share a host get one worker,
        /// built from the first of them; existing broadcast workers are never changed here, only
        /// added or dropped.
        /// </summary>
        private void UpdateBroadcastConnections(IEnumerable<RabbitMQConnectionParams> connectionParams)
        {
            //drop connections that are not in the list anymore
            foreach (var connectionName in _broadcastWorkers.Keys.Except(connectionParams.Select(c => c.BrokerHost).ToList(), StringComparer.CurrentCultureIgnoreCase).ToList())
            {
                if (_broadcastWorkers.TryGetValue(connectionName, out var connection))
                {
                    connection.Dispose();
                    _broadcastWorkers.Remove(connectionName);
                }
            }

            //add new connections
            foreach (var connectionParam in connectionParams)
            {
                var existingName = _broadcastWorkers.Keys.FirstOrDefault(w => string.Equals(w, connectionParam.BrokerHost, StringComparison.CurrentCultureIgnoreCase));
                if (existingName == null)
                {
                    _rabbitMQBroadcastBuilder.SetContainer(_container);
                    _rabbitMQBroadcastBuilder.SetConnectionConfig(connectionParam);
                    IRabbitMQWorker worker = _rabbitMQBroadcastBuilder.Build(Enums.CommunicationTypes.BroadcastDashboard);
                    _broadcastWorkers.Add(connectionParam.BrokerHost, worker);
                    worker.Start();
                    continue;
                }
            }
        }

        /// <summary>
        /// Update connection config, it's connection config has changed.
        /// </summary>
        /// <param name="connections"></param>
        public void UpdateConfig(IEnumerable<RabbitMQConnectionParams> connections)
        {
            lock (_lockDataWorkerObject)
            {
                foreach (var connection in connections)
                {
                    // The null check is needed because a dictionary lookup with a null key throws.
                    // Names with no registered worker are skipped, so this method never creates
                    // workers.
                    if (connection.SendQueueName != null && _dataWorkers.TryGetValue(connection.SendQueueName, out var worker))
                    {
                        worker.UpdateConfig(connection);
                    }
                }
            }
            lock(_lockHealthcheckWorkerObject)
            {
                foreach(var connection in connections)
                {
                    if (_broadcastWorkers.TryGetValue(connection.BrokerHost, out var worker))
                    {
                        worker.UpdateConfig(connection);
                    }
                }
            }
        }

        /// <summary>
        /// Each lock is held while all workers of that kind are checked, so a slow check delays
        /// updates to that dictionary until it finishes.
        /// </summary>
        public void CheckConnection()
        {
            lock (_lockDataWorkerObject)
            {
                foreach (var worker in _dataWorkers.Values)
                {
                    worker.CheckConnection();
                }
            }
            lock(_lockHealthcheckWorkerObject)
            {
                foreach(var worker in _broadcastWorkers.Values)
                {
                    worker.CheckConnection();
                }
            }
        }

        /// <summary>
        /// Not locked and not checked against disposal; the new container only affects workers
        /// built after this call.
        /// </summary>
        public void SetContainer(IContainer container)
        {
            _container = container;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Checked outside the locks first as a cheap exit; the check inside the first lock
            // repeats it for callers that raced past, and the flag is set there, so only one
            // caller disposes the workers.
            if (_isDisposed)
            {
                //already disposed
                return;
            }
            lock (_lockDataWorkerObject)
            {
                if (_isDisposed)
                {
                    //already disposed
                    return;
                }
                _isDisposed = true;
                foreach (var worker in _dataWorkers.Values)
                {
                    worker.Dispose();
                }
                //clear dictionaries after others were disposed
                _dataWorkers.Clear();
            }
            // No second disposed check is needed here, because only the caller that set the flag
            // under the first lock reaches this point.
            lock(_lockHealthcheckWorkerObject)
            {
                foreach (var worker in _broadcastWorkers.Values)
                {
                    worker.Dispose();
                }
                _broadcastWorkers.Clear();
            }
            // The builder and container references are dropped only after every worker is
            // disposed; UpdateConnections returns early once disposed, so no build runs with these
            // nulls.
            _rabbitMQWorkerBuilder = null;
            _rabbitMQBroadcastBuilder = null;
            _container = null;
        }
    }
}
