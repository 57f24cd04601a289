// Stand-in for the WCF net.pipe client members that ServiceLogProvider uses: Mono has no
// NetNamedPipeBinding client channel and PowerShell 7 has no NetNamedPipeBinding. Each call goes
// as one JSON line over a System.IO.Pipes pipe named from the endpoint address.
using LogServiceCommon;
using Newtonsoft.Json;
using System.IO;
using System.IO.Pipes;

namespace System.ServiceModel
{
    public enum CommunicationState
    {
        Created,
        Opening,
        Opened,
        Closing,
        Closed,
        Faulted
    }

    public interface IClientChannel : IDisposable
    {
        CommunicationState State { get; }
        void Close();
        void Abort();
    }

    public class CommunicationException : Exception
    {
        public CommunicationException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class NetNamedPipeBinding
    {
        public long MaxBufferSize { get; set; }
        public long MaxReceivedMessageSize { get; set; }
        public TimeSpan ReceiveTimeout { get; set; }
        public TimeSpan SendTimeout { get; set; }
    }

    public class EndpointAddress
    {
        public EndpointAddress(string uri)
        {
            Uri = new Uri(uri);
        }

        public Uri Uri { get; }

        /// <summary>
        /// net.pipe://localhost/Name/logservice gives the pipe "localhost.Name.logservice".
        /// </summary>
        public string PipeName => (Uri.Host + Uri.AbsolutePath).Replace('/', '.');
    }

    public class ChannelFactory<T>
    {
        private readonly EndpointAddress _address;

        /// <summary>
        /// The binding is ignored, so its sizes and timeouts have no effect here, unlike WCF, where
        /// they limit messages and operations.
        /// </summary>
        public ChannelFactory(NetNamedPipeBinding binding, EndpointAddress address)
        {
            _address = address;
        }

        public CommunicationState State { get; private set; } = CommunicationState.Created;

        /// <summary>
        /// Connects at once; like WCF, a missing endpoint fails here.
        /// </summary>
        public T CreateChannel()
        {
            State = CommunicationState.Opened;
            return (T)(object)new LogServicePipeChannel(_address.PipeName);
        }

        public void Close()
        {
            State = CommunicationState.Closed;
        }

        public void Abort()
        {
            State = CommunicationState.Closed;
        }
    }

    /// <summary>
    /// One line of the pipe: a WriteLog call.
    /// </summary>
    public class LogServiceCall
    {
        public string Message { get; set; }
        public int LogLevel { get; set; }
        public DateTimeOffset Time { get; set; }
        public string EventSource { get; set; }
        public string RequestID { get; set; }
        public string IdentityValue { get; set; }
    }

    internal class LogServicePipeChannel : ILogServiceProtocol, IClientChannel
    {
        private const int ConnectTimeoutMs = 500;
        private readonly NamedPipeClientStream _pipe;
        private readonly StreamWriter _writer;

        public LogServicePipeChannel(string pipeName)
        {
            _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            try
            {
                _pipe.Connect(ConnectTimeoutMs);
            }
            catch (Exception e)
            {
                _pipe.Dispose();
                // WCF reports a missing endpoint as EndpointNotFoundException, a subclass of
                // CommunicationException; this stub throws the base type, so a catch for the
                // subclass is not reached.
                throw new CommunicationException($"There was no endpoint listening at pipe '{pipeName}'.", e);
            }

            _writer = new StreamWriter(_pipe) { AutoFlush = true };
            State = CommunicationState.Opened;
        }

        public CommunicationState State { get; private set; }

        public void WriteLog(string message, int logLevel, DateTimeOffset time, string eventSource, string requestID, string identityValue)
        {
            try
            {
                _writer.WriteLine(JsonConvert.SerializeObject(new LogServiceCall
                {
                    Message = message,
                    LogLevel = logLevel,
                    Time = time,
                    EventSource = eventSource,
                    RequestID = requestID,
                    IdentityValue = identityValue
                }));
            }
            catch (Exception e)
            {
                State = CommunicationState.Faulted;
                throw new CommunicationException("The log service pipe was closed.", e);
            }
        }

        public void Close()
        {
            State = CommunicationState.Closed;
            _pipe.Dispose();
        }

        public void Abort()
        {
            Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
