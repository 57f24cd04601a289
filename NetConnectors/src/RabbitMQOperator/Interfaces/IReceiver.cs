/*
 * The contract RabbitMQReceiver meets: events for each request, error and info text, plus an open
 * state, Run and Disconnect.
 */
using System;

namespace RabbitMQOperator.Interfaces
{
    public interface IReceiver<T> : IDisposable where T : EventArgs
    {
        event EventHandler<T> OnRequestReceived;
        event EventHandler<string> OnError;
        event EventHandler<string> OnInfo;

        bool IsOpen { get; }
        void Run();
        void Disconnect();
    }
}
