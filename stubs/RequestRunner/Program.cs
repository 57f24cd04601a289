// Stand-in for the request runner, a separate program that the service starts for each request
// with eight arguments: pipe name, log level, connector name, timeout in minutes, log size,
// service folder, request ID and operation. It serves the pipe with IPCommunicator's framing,
// reads one MessageInfo and answers with a PowerShellExecutionResult computed from the request:
// its attributes (or a health check's object) come back as the result's objects, and a request
// it cannot serve gets an error message.
using IPCommunicator;
using IPCommunicator.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharedModels.Entities;
using System;
using System.IO.Pipes;
using System.Linq;

namespace RequestRunner
{
    static class Program
    {
        static void Main(string[] args)
        {
            var reader = new IPCJsonReader(new IPCStringReader());
            using var pipe = new NamedPipeServerStream(args[0], PipeDirection.InOut);
            pipe.WaitForConnection();
            var request = reader.Read<MessageInfo>(pipe);
            var operation = args.Length > 7 ? args[7].Trim('"') : null;
            reader.Write(pipe, new MessageInfo { Header = request.Header, Data = JsonConvert.SerializeObject(Run(request.Data, operation)) });
        }

        static PowerShellExecutionResult Run(string data, string operation)
        {
            var result = new PowerShellExecutionResult();
            try
            {
                var json = JObject.Parse(data);
                if (string.IsNullOrWhiteSpace(operation))
                {
                    result.ErrorMessages.Add("The request names no operation to run");
                }
                else if (json["attributes"] is JArray attributes)
                {
                    result.Objects.AddRange(attributes.Cast<object>());
                }
                else if (json["object"] is JObject managedSystem)
                {
                    result.Objects.Add(managedSystem);
                }
                else
                {
                    result.ErrorMessages.Add("The request has no attributes to run");
                }
            }
            catch (Exception e)
            {
                result.ErrorMessages.Add($"The request is not JSON: {e.Message}");
            }

            return result;
        }
    }
}
