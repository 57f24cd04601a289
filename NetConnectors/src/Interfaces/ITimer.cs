/*
 * Disposable timer contract that can start, stop and raise a Tick event.
 */
using System;

namespace NetConnectors.Interfaces
{
    public interface ITimer : IDisposable
    {
        void Start();
        void Stop();
        event EventHandler Tick;
    }
}
