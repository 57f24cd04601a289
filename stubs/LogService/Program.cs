// Stand-in for the logging service, a separate server not in this code: it listens at
// net.pipe://localhost/{ConnectorName}/logservice (the ConnectorName of appsettings.json, or the
// first argument) and writes every entry it receives, all fields, as a line to its output.
using Newtonsoft.Json;
using SharedModels;
using SharedModels.Helpers;
using System;
using System.IO;
using System.IO.Pipes;
using System.ServiceModel;
using System.Threading.Tasks;

namespace LogService
{
    static class Program
    {
        static void Main(string[] args)
        {
            var connectorName = args.Length > 0
                ? args[0]
                : JsonConvert.DeserializeObject<ConfigInstance>(File.ReadAllText(ConfigHelper.GetPath())).ConnectorName;
            var address = new EndpointAddress($"net.pipe://localhost/{connectorName}/logservice");
            Console.WriteLine($"Log service listening at {address.Uri}");

            while (true)
            {
                var pipe = new NamedPipeServerStream(address.PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
                pipe.WaitForConnection();
                Task.Run(() => Serve(pipe));
            }
        }

        static void Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
            using (var reader = new StreamReader(pipe))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var call = JsonConvert.DeserializeObject<LogServiceCall>(line);
                    Console.WriteLine($"{call.Time:o} | LogLevel = {call.LogLevel} | Source = {call.EventSource} | RequestID = {call.RequestID} | IdentityValue = {call.IdentityValue} | {call.Message}");
                }
            }
        }
    }
}
