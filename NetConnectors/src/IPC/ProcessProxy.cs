/*
 * Launches an executable found relative to this assembly's folder and relays its output lines,
 * error lines and exit as events. Start builds the path, subscribes to the Process events, starts
 * the process and begins asynchronous reading of both redirected streams. Each line then raises
 * OutputDataReceived or ErrorDataReceived with the line text. Dispose, called directly or from the
 * finalizer, removes all subscribers before closing the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using NetConnectors.IPC.Interfaces;

namespace NetConnectors.IPC
{
    class ProcessProxy : IProcessProxy
    {
        #region Public events

        public event EventHandler OnClosed;
        public event EventHandler<string> OutputDataReceived;
        public event EventHandler<string> ErrorDataReceived;

        #endregion

        #region Private properties

        private bool _isDisposed;
        private Process _process;

        #endregion

        #region Public methods

        public void Dispose()
        {
            // A second call returns at once, so the finalizer's call after an explicit Dispose
            // does nothing.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            // Subscribers are removed first so that no event reaches them while the process is
            // being closed.
            if (OnClosed != null)
            {
                foreach (var @delegate in OnClosed.GetInvocationList())
                {
                    OnClosed -= @delegate as EventHandler;
                }

                OnClosed = null;
            }

            if (OutputDataReceived != null)
            {
                foreach (var @delegate in OutputDataReceived.GetInvocationList())
                {
                    OutputDataReceived -= @delegate as EventHandler<string>;
                }

                OutputDataReceived = null;
            }

            if (ErrorDataReceived != null)
            {
                foreach (var @delegate in ErrorDataReceived.GetInvocationList())
                {
                    ErrorDataReceived -= @delegate as EventHandler<string>;
                }

                ErrorDataReceived = null;
            }

            _process?.Close();
            _process?.Dispose();
        }

        #endregion

        #region Private methods

        private void Process_ErrorReceived(object sender, DataReceivedEventArgs e)
        {
            ErrorDataReceived?.Invoke(this, e.Data);
        }

        private void Process_Exited(object sender, EventArgs e)
        {
            OnClosed?.Invoke(this, e);
        }

        private void Process_OutputReceived(object sender, DataReceivedEventArgs e)
        {
            OutputDataReceived?.Invoke(this, e.Data);
        }
        #endregion

        #region Implement IProcessProxy

        public void Start(string args, string runnerLocation)
        {
            // The runner path is resolved against the folder of the executing assembly, not the
            // current directory.
            var workingDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (String.IsNullOrEmpty(runnerLocation)) throw new ArgumentNullException("Runner location shoud be set");

            // Leading backslashes are stripped because Path.Combine returns the second path alone
            // when it is rooted. For example, \tools\run.exe becomes tools\run.exe and then
            // <folder>\tools\run.exe.
            while (runnerLocation.StartsWith(@"\"))
            {
                runnerLocation = runnerLocation.Remove(0, 1);
            }

            var processPath = Path.Combine(workingDir, runnerLocation);
            if (!File.Exists(processPath))
            {
                throw new FileNotFoundException($"Could not find runner by path: {processPath}");
            }

            // UseShellExecute must be false for stream redirection to be allowed.
            var startInfo = new ProcessStartInfo(processPath)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };

            // EnableRaisingEvents is required for Exited to fire. The handlers are attached before
            // Start so that no early line or exit is missed.
            _process = new Process()
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };
            _process.Exited += Process_Exited;
            _process.ErrorDataReceived += Process_ErrorReceived;
            _process.OutputDataReceived += Process_OutputReceived;

            _process.StartInfo.Arguments = args;

            _process.Start();
            // These calls must come after Start. At the end of a stream the handler receives a
            // null Data, which is passed on as null.
            _process.BeginErrorReadLine();
            _process.BeginOutputReadLine();
        }

        #endregion

        #region Destructor

        /// <summary>
        /// Exceptions are swallowed because an exception thrown from a finalizer would end the
        /// process.
        /// </summary>
        ~ProcessProxy()
        {
            try
            {
                Dispose();
            }
            catch { }
        }

        #endregion
    }
}
