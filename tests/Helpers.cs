/*
 * Tests start the built programs from the folder holding the test assembly: pwsh scripts load both
 * cmdlet modules and return all printed output, and the LogService program runs under Mono while
 * its output lines are queued. Requests go to the local RabbitMQ broker with a reply-to queue, and
 * replies, queue counts and log lines are all awaited by polling against a deadline. An in-memory
 * log provider lets logging classes be checked without any process.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Runs the built programs as a user does: scripts in pwsh, the stand-ins under Mono.
    /// </summary>
    static class Run
    {
        /// <summary>
        /// The folder of the test assembly, where the built modules and executables sit; processes
        /// also start in it.
        /// </summary>
        public static readonly string Dir = Path.GetDirectoryName(typeof(Run).Assembly.Location);

        public static string Pwsh(string script)
        {
            // The PWSH variable overrides the default location of a pwsh installed as a .NET tool
            // under HOME.
            var pwsh = Environment.GetEnvironmentVariable("PWSH")
                ?? Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".dotnet/tools/pwsh");
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ps1");
            // Each script first imports both cmdlet modules, so the script text can call their
            // cmdlets directly.
            File.WriteAllText(file, $"Import-Module '{Dir}/CryptCmdlet.dll'; Import-Module '{Dir}/LogCmdlet.dll'\n{script}");
            using var process = Start(pwsh, $"-NoProfile -NonInteractive -File {file}");
            // Standard error is appended after standard output, so script errors show up in the
            // returned text that tests search.
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        public static Process Start(string file, string args)
        {
            var info = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Dir
            };
            return Process.Start(info);
        }
    }

    /// <summary>
    /// The log service stand-in, started under Mono; Lines holds what it printed.
    /// </summary>
    sealed class LogServiceProcess : IDisposable
    {
        private readonly Process _process;
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        public LogServiceProcess()
        {
            _process = Run.Start("mono", $"\"{Run.Dir}/LogService.exe\"");
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
            _process.BeginOutputReadLine();
            // Blocks until the program prints its listening line; if it never does, the
            // constructor still returns after the default 20 seconds.
            WaitFor("listening");
        }

        /// <summary>
        /// Searches every line received so far, not only those after the call, polling every 100
        /// ms, and returns the first match or null after timeoutMs; with the default 20000 that is
        /// about 200 polls.
        /// </summary>
        public string WaitFor(string text, int timeoutMs = 20000)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < until)
            {
                var line = Lines.FirstOrDefault(l => l.Contains(text));
                if (line != null)
                {
                    return line;
                }

                Thread.Sleep(100);
            }

            return null;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }
}

namespace Tests
{
    using RabbitMQ.Client;
    using SharedModels.Interfaces;
    using System.Collections.Generic;

    /// <summary>
    /// Records what a LogManager hands to its log provider.
    /// </summary>
    class RecordingProvider : ILogProvider
    {
        public readonly List<string> Messages = new List<string>();
        public event EventHandler<Exception> OnError;
        public event EventHandler<string> OnDebugMessage;

        public void WriteLog(string message, int logLevel, string eventSource = null, string RequestID = null, string identityValue = null)
        {
            // The lock serialises writes from any thread; only the text is kept, not the level or
            // context.
            lock (Messages)
            {
                Messages.Add(message);
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The RabbitMQ that .ci/run starts on localhost.
    /// </summary>
    static class Broker
    {
        public static IConnection Connect()
        {
            return new ConnectionFactory { HostName = "localhost" }.CreateConnection();
        }

        public static uint ConsumerCount(string queue)
        {
            using var connection = Connect();
            using var channel = connection.CreateModel();
            try
            {
                // A missing queue makes the broker close the channel, which the client raises as
                // OperationInterruptedException; that counts as no consumers.
                return channel.QueueDeclarePassive(queue).ConsumerCount;
            }
            catch (RabbitMQ.Client.Exceptions.OperationInterruptedException)
            {
                return 0;
            }
        }

        public static uint MessageCount(string queue)
        {
            using var connection = Connect();
            using var channel = connection.CreateModel();
            // Unlike ConsumerCount, a missing queue throws here.
            return channel.QueueDeclarePassive(queue).MessageCount;
        }

        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 20000)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            // The condition is checked before the deadline, so it runs at least once even with a
            // zero timeout, then every 200 ms.
            while (!condition())
            {
                if (DateTime.Now > until)
                {
                    return false;
                }

                Thread.Sleep(200);
            }

            return true;
        }
    }
}

namespace Tests
{
    using Newtonsoft.Json.Linq;
    using RabbitMQ.Client;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Sends requests as a client of the service does and reads the replies from a reply queue of
    /// its own.
    /// </summary>
    sealed class Requester : IDisposable
    {
        private readonly IConnection _connection = Broker.Connect();
        private readonly IModel _channel;
        public readonly string ReplyQueue;

        public Requester()
        {
            _channel = _connection.CreateModel();
            // With no arguments the client declares a server-named, exclusive, auto-delete queue,
            // so it exists only while this connection is open.
            ReplyQueue = _channel.QueueDeclare().QueueName;
        }

        public void Publish(string exchange, string routingKey, string body, string correlationId, string operation)
        {
            var properties = _channel.CreateBasicProperties();
            properties.ReplyTo = ReplyQueue;
            properties.CorrelationId = correlationId;
            // A null operation sends no headers at all, which is how tests send a request without
            // an operation.
            properties.Headers = operation == null ? null : new Dictionary<string, object> { { "operation", operation } };
            _channel.BasicPublish(exchange, routingKey, properties, Encoding.UTF8.GetBytes(body));
        }

        public List<(string CorrelationId, JObject Body)> Replies(int count, string queue = null, int timeoutMs = 30000)
        {
            var replies = new List<(string, JObject)>();
            Broker.WaitUntil(() =>
            {
                // Each poll takes at most one message and acknowledges it at once, so a fetched
                // reply is gone from the queue.
                var message = _channel.BasicGet(queue ?? ReplyQueue, true);
                if (message != null)
                {
                    replies.Add((message.BasicProperties.CorrelationId, JObject.Parse(Encoding.UTF8.GetString(message.Body.ToArray()))));
                }

                return replies.Count >= count;
            }, timeoutMs);
            // After the timeout the replies collected so far are returned, possibly fewer than
            // count; the caller's assertions catch the shortfall.
            return replies;
        }

        public void Dispose()
        {
            _channel.Dispose();
            _connection.Dispose();
        }
    }
}
