using RabbitMQ.Client;
using RabbitMQOperator.Entities;
using System;

namespace RabbitMQOperator.Communication
{
    /// <summary>
    /// A connection and channel to the broker of the given params.
    /// </summary>
    public abstract class RabbitMQConnection : IDisposable
    {
        protected readonly RabbitMQConnectionParams Params;
        protected readonly object ChannelLock = new object();
        protected IConnection Connection;
        protected IModel Channel;

        protected RabbitMQConnection(RabbitMQConnectionParams connectionParams)
        {
            Params = connectionParams;
        }

        public bool IsOpen => Connection?.IsOpen == true && Channel?.IsOpen == true;

        protected void Open(string name)
        {
            var factory = new ConnectionFactory
            {
                HostName = Params.BrokerHost,
                Port = Params.Port,
                VirtualHost = Params.VirtualHost,
                UserName = Params.UserName,
                Password = Params.Password,
                ClientProvidedName = name,
                // The service's timer brings lost connections back.
                AutomaticRecoveryEnabled = false
            };
            factory.Ssl.Enabled = Params.IsTLSEnabled;
            factory.Ssl.ServerName = Params.BrokerHost;
            Connection = factory.CreateConnection();
            Channel = Connection.CreateModel();
        }

        /// <summary>
        /// Opens the connection unless it is open already.
        /// </summary>
        protected void EnsureOpen(string name)
        {
            if (!IsOpen)
            {
                Open(name);
            }
        }

        /// <summary>
        /// Takes no ChannelLock: closing waits for the running message handler, which may need
        /// that lock to settle its message. A settle on a closing channel throws instead.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                Channel?.Close();
                Connection?.Close();
            }
            catch (Exception)
            {
                // Already closed by the broker or the network.
            }
        }

        public void Dispose()
        {
            Disconnect();
            Channel?.Dispose();
            // Not Connection.Dispose: after its abort it waits for the connection's loop with no
            // time limit, and a loop that the end of the process stops never lets it return.
            Connection?.Abort(TimeSpan.FromSeconds(5));
            Channel = null;
            Connection = null;
        }
    }
}
