/*
 * Checks how broadcast health checks are answered on the shared broadcast response queue, end to
 * end against the running service and a local RabbitMQ broker. An answer comes from the runner's
 * result, or is an error for a malformed request, or is Ok alone when health checks are disabled.
 * Passwords must be masked in the log.
 */
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQOperator.Entities;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, so only one service uses the
    /// broker queues at a time.
    /// </summary>
    [Collection("service")]
    public class BroadcastTests
    {
        private const string Exchange = RabbitMQConnectionParams.BroadcastExchange;

        private static Requester ListenForReplies()
        {
            var requester = new Requester();
            using var connection = Broker.Connect();
            using var channel = connection.CreateModel();
            // Replies go to this shared durable queue, not the requester's own one; purging it
            // drops leftovers from earlier runs so the counts below see only this test's replies.
            channel.QueueDeclare(RabbitMQConnectionParams.BroadcastResponseQueue, true, false, false);
            channel.QueuePurge(RabbitMQConnectionParams.BroadcastResponseQueue);
            return requester;
        }

        [Fact]
        public void HealthChecksAreAnsweredFromTheRunnersResult()
        {
            using var settings = new Settings();
            settings.Change(s => s["IsStatusLogEnabled"] = true);
            using var logService = new LogServiceProcess();
            using var requester = ListenForReplies();
            var service = new TestService();
            service.Start();
            try
            {
                requester.Publish(Exchange, "", "{\"object\":{\"id\":\"MS-1\",\"connectorId\":\"C-1\"}}", null, "TESTCONNECTION");
                requester.Publish(Exchange, "", "{\"object\":{\"id\":\"MS-2\",\"connectorId\":\"C-1\"}}", null, null);
                requester.Publish(Exchange, "", "{\"object\":{\"id\":\"MS-3\"},\"password\":\"s3cret\"}", null, "TESTCONNECTION");
                requester.Publish(Exchange, "", "{\"object\":{\"connectorId\":\"C-1\"}}", null, "TESTCONNECTION");

                // ToDictionary throws on duplicate keys, so each managed system must answer
                // exactly once; the reply without an id is keyed "none".
                var replies = requester.Replies(4, RabbitMQConnectionParams.BroadcastResponseQueue).ToDictionary(r => (string)r.Body["managedSystemId"] ?? "none", r => r.Body);

                Assert.Equal("Ok", (string)replies["MS-1"]["status"]);
                Assert.Equal("C-1", (string)replies["MS-1"]["connectorId"]);
                Assert.All(new[] { "host", "applicationId", "date" }, field => Assert.NotEmpty((string)replies["MS-1"][field]));
                Assert.Equal("Error", (string)replies["MS-2"]["status"]);
                Assert.Equal("The request names no operation to run", (string)replies["MS-2"]["lastError"]);
                // MS-3 lacks a connectorId and the last request lacks an id, so both are rejected
                // as malformed.
                Assert.All(new[] { replies["MS-3"], replies["none"] }, reply => Assert.StartsWith("Broadcast request if wrongly formatted", (string)reply["lastError"]));
                Assert.Contains("\"password\":\"************\"", logService.WaitFor("Message was - '{\"object\":{\"id\":\"MS-3\"}"));
                Assert.DoesNotContain(logService.Lines, line => line.Contains("s3cret"));
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void DisabledHealthChecksAnswerOkWithoutTheRunner()
        {
            using var settings = new Settings();
            settings.Change(s => s["DisableManSysHealthcheckRequests"] = true);
            using var logService = new LogServiceProcess();
            using var requester = ListenForReplies();
            var service = new TestService();
            service.Start();
            try
            {
                // No operation header is sent: with the runner this gives an Error reply, as MS-2
                // shows in the other test, so Ok proves the runner was skipped.
                requester.Publish(Exchange, "", "{\"object\":{\"id\":\"MS-1\",\"connectorId\":\"C-1\"}}", null, null);

                var reply = Assert.Single(requester.Replies(1, RabbitMQConnectionParams.BroadcastResponseQueue, 3000)).Body;
                Assert.Equal("Ok", (string)reply["status"]);
            }
            finally
            {
                service.Stop();
            }
        }
    }
}
