/*
 * Settings for one request: its operation, minimum log level and flags, batch size, connector name
 * and the request's identifiers.
 */
using SharedModels.Entities;

namespace IPCommunicator.Models
{
    public class IPHeaderParams
    {
        public string ConnectorOperation { get; set; }
        public int MinLogLevel { get; set; }
        public string RequestID { get; set; }
        public string ConnectorName { get; set; }
        public bool SaveSimulationRequest { get; set; }
        public int BatchSize { get; set; }
        public RequestParams RequestParams { get; set; }
        public bool IsStatusLogEnabled { get; set; }
    }
}
