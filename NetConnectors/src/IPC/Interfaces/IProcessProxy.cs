/*
 * Disposable proxy that starts a process from an executable path and arguments, reporting output,
 * error text and closing through events.
 */
using System;

namespace NetConnectors.IPC.Interfaces
{
    public interface IProcessProxy : IDisposable
    {                
        void Start(string args, string exePath);

        event EventHandler OnClosed;
        event EventHandler<string> OutputDataReceived;
        event EventHandler<string> ErrorDataReceived;
    }
}
