using LogServiceCommon;
using System;
using System.ServiceModel;

namespace LogCmdlet
{
    public class ServiceLogProvider : SharedModels.Interfaces.ILogProvider
    {
        /// <summary>
        /// Guards the factory, the channel and the name. The lock is re-entrant, so EnsureChannel
        /// can take it again inside WriteLog.
        /// </summary>
        private readonly object _lock = new object();
        private string _name;
        private ChannelFactory<ILogServiceProtocol> _pipeFactory;
        private ILogServiceProtocol _pipeProxy;
        public ServiceLogProvider(string name)
        {
            _name = name;
            // Buffer and message limits are raised to int.MaxValue, and the send and receive
            // timeouts are one minute. RecreateFactory repeats these settings, so the two must be
            // kept in step.
            NetNamedPipeBinding pipeBinding = new NetNamedPipeBinding()
            {
                MaxBufferSize = int.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
                ReceiveTimeout = new TimeSpan(0, 1, 0),
                SendTimeout = new TimeSpan(0, 1, 0)
            };

            _pipeFactory = new ChannelFactory<ILogServiceProtocol>(pipeBinding, new EndpointAddress($"net.pipe://localhost/{name}/logservice"));
        }

        public event EventHandler<Exception> OnError;
        public event EventHandler<string> OnDebugMessage;

        /// <summary>
        /// Closes the channel before its factory, then removes all event handlers.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                DisposePipeProxy();
                DisposePipeFactory();
                DetachEvents();
                _name = null;
            }
        }
        private void DisposePipeFactory()
        {
            try
            {
                // Close is tried first; if it throws, Abort tears the factory down, and the field
                // is nulled either way.
                _pipeFactory?.Close();
            }
            catch
            {
                try { _pipeFactory?.Abort(); } catch { }
            }
            finally
            {
                _pipeFactory = null;
            }
        }
        private void DisposePipeProxy()
        {
            try
            {
                (_pipeProxy as IClientChannel)?.Close();
            }
            catch
            {
                // The channel proxy uses the same close-then-abort pattern.
                try { (_pipeProxy as IClientChannel)?.Abort(); } catch { }
            }
            finally
            {
                _pipeProxy = null;
            }
        }
        private void DetachEvents()
        {
            if (OnError != null)
            {
                foreach (Delegate item in OnError?.GetInvocationList())
                {
                    OnError -= item as EventHandler<Exception>;
                }
            }
            if (OnDebugMessage != null)
            {
                foreach (Delegate item in OnDebugMessage?.GetInvocationList())
                {
                    OnDebugMessage -= item as EventHandler<string>;
                }
            }
        }

        /// <summary>
        /// Stamps the entry with the local time and offset at send time. Exceptions from building
        /// or calling the channel reach the caller, and LogManager turns them into an event log
        /// entry.
        /// </summary>
        public void WriteLog(string message, int logLevel, string eventSource = null, string RequestID = null, string identityValue = null)
        {
            lock (_lock)
            {
                EnsureChannel();
                _pipeProxy.WriteLog(message, logLevel, DateTimeOffset.Now, eventSource,RequestID, identityValue);
            }
        }
        void EnsureChannel()
        {
            lock (_lock)
            {
                
                // A factory that is missing or not Opened is closed and rebuilt from _name.
                if (_pipeFactory == null || _pipeFactory.State != CommunicationState.Opened)
                {
                    
                    DisposePipeFactory();
                    RecreateFactory();
                }

                // A proxy that is missing or not Opened is discarded, and a new one is created
                // from the factory.
                if (_pipeProxy == null || ((IClientChannel)_pipeProxy).State != CommunicationState.Opened)
                {
                    try
                    {
                        DisposePipeProxy();
                        _pipeProxy = _pipeFactory.CreateChannel();
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
        }
        private void RecreateFactory()
        {
            NetNamedPipeBinding pipeBinding = new NetNamedPipeBinding()
            {
                MaxBufferSize = int.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
                ReceiveTimeout = new TimeSpan(0, 1, 0),
                SendTimeout = new TimeSpan(0, 1, 0)
            };

            _pipeFactory = new ChannelFactory<ILogServiceProtocol>(pipeBinding, new EndpointAddress($"net.pipe://localhost/{_name}/logservice"));

        }
    }
}
