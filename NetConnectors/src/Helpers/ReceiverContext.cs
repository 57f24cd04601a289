/*
 * Holds one receiver, resolved by communication type from a lifetime scope, and tears the receiver
 * and the scope down together. Receiver is null before Create and after Dispose.
 */
using System;
using Autofac;
using RabbitMQOperator.Communication;
using RabbitMQOperator.Communication.Enums;
using RabbitMQOperator.Interfaces;

namespace NetConnectors.Helpers
{
    internal class ReceiverContext<T> : IDisposable
        where T : class, IReceiver<ReceiveMessageArgs>
    {
        private ContextItem _current;

        public void Create(ILifetimeScope lifetimeScope, CommunicationType communicationType)
        {
            var receiver = lifetimeScope.ResolveKeyed<T>(communicationType);
            // The context takes ownership of the passed scope, and Dispose will dispose it.
            _current = new ContextItem(lifetimeScope, receiver);
        }

        public T Receiver
        {
            get { return _current?.Receiver; }
        }

        public void Dispose()
        {
            _current?.Dispose();
            _current = null;
        }

        private class ContextItem : IDisposable
        {
            public ContextItem(ILifetimeScope lifetimeScope, T receiver)
            {
                Scope = lifetimeScope;
                Receiver = receiver;
            }

            public ILifetimeScope Scope { get; private set; }
            public T Receiver { get; private set; }

            /// <summary>
            /// Disconnect runs before Dispose so the receiver stops communicating first. The scope
            /// goes last because the receiver was resolved from it.
            /// </summary>
            public void Dispose()
            {
                Receiver?.Disconnect();
                Receiver?.Dispose();
                Scope?.Dispose();
                Receiver = null;
                Scope = null;
            }
        }
    }
}
