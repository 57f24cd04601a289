/*
 * Checks request handling two ways: the job test sends requests through RabbitMQ to the running
 * service and its request runner and reads answers from the reply queue and the log service, while
 * the rule tests drive request parsing, reply building and the pipe client directly.
 */
using IPCommunicator;
using IPCommunicator.Models;
using LogCmdlet.API;
using NetConnectors.Communication;
using NetConnectors.Communication.FieldsMap;
using NetConnectors.Communication.FieldsMap.Validators;
using Newtonsoft.Json.Linq;
using SharedModels.Entities;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    [Collection("service")]
    public class RequestJobTests
    {
        [Fact]
        public void RequestsAreRunAndAnsweredOnTheirReplyQueue()
        {
            using var logService = new LogServiceProcess();
            using var requester = new Requester();
            var service = new TestService();
            service.Start();
            try
            {
                // The default exchange routes straight to the queue named by the routing key; the
                // correlation id keys each reply.
                requester.Publish("", "connector1.requests", "{\"attributes\":[{\"metaData\":{\"requestID\":\"R-1\"},\"password\":\"s3cret\"}]}", "C-1", "ADD");
                requester.Publish("", "connector1.requests", "{\"attributes\":[{\"metaData\":{\"requestID\":\"R-2\"}},{\"n\":2},{\"n\":3}]}", "C-2", "SEARCH");
                requester.Publish("", "connector1.requests", "{\"attributes\":[{}]}", "C-3", "ADD");

                // Four replies are expected: one for C-1, two for C-2 and one for C-3; ToLookup
                // allows C-2's several replies.
                var replies = requester.Replies(4).ToLookup(r => r.CorrelationId, r => r.Body);

                var added = Assert.Single(replies["C-1"]);
                Assert.Equal("SUCCESS", (string)added["status"]);
                // The reply carries the password unmasked; masking applies only to what is logged,
                // as the log check below shows.
                Assert.Equal("s3cret", (string)added["objects"][0]["password"]);
                // C-2's three objects arrive as a reply of two, then one of one, so this search is
                // split by two.
                Assert.Equal(new[] { 2, 1 }, replies["C-2"].Select(r => r["objects"].Count()));
                var invalid = Assert.Single(replies["C-3"]);
                Assert.Equal("FAILURE", (string)invalid["status"]);
                // C-3 has an attribute without metaData, so it is rejected with a FAILURE reply.
                Assert.StartsWith("The 'metaData' property not exist", (string)invalid["errorMessages"][0]);
                Assert.Contains("************", logService.WaitFor("R-1\"},\"password\""));
                // An empty request queue shows every request was taken off it.
                Assert.Equal(0u, Broker.MessageCount("connector1.requests"));
            }
            finally
            {
                service.Stop();
            }
        }
    }

    public class RequestRuleTests
    {
        [Fact]
        public void MappersFillTheRequestParams()
        {
            var creator = new RequestParamCreator(
                new IFieldMapper[] { new IdentityValueMapper(), new RequestIDMapper(), new ObjTypeMapper(), new ManagedSystemIdMapper(), new ParentAuditLogIdMapper(), new ProvisionRequestIdMapper(), new RequestCreatedForSyncIdMapper() },
                new FieldsValidator(new IFieldValidator[] { new AttributesValidator() }));

            var built = creator.Create("{\"parentAuditLogId\":\"P\",\"provisionRequestId\":\"PR\",\"requestCreatedForSyncId\":\"S\",\"attributes\":[{\"identityValue\":\"I\",\"type\":\"USER\",\"metaData\":{\"requestID\":\"R\",\"managedSystemId\":\"M\"}}]}");

            // Fields come from the first attribute (identityValue, type, and requestID and
            // managedSystemId inside metaData) and from the top level of the request.
            Assert.Equal("I R USER M P PR S", string.Join(" ", built.IdentityValue, built.RequestId, built.ObjType, built.ManagedSystemId, built.ParentAuditLogId, built.ProvisionRequestId, built.RequestCreatedForSyncId));
            Assert.NotNull(built.ApplicationID);
            // Without attributes Create still returns params, only with a null RequestId, while
            // ValidateRequest rejects the same text with an error.
            Assert.Null(creator.Create("{\"attributes\":[]}").RequestId);
            Assert.False(creator.ValidateRequest("{\"attributes\":[]}", out var error));
            Assert.NotEmpty(error);
        }

        /// <summary>
        /// SEARCH with 5 objects by 2 gives replies of 2, 2 and 1; an empty result still gives one
        /// reply; ADD is not split, so its 5 objects go in one reply.
        /// </summary>
        [Theory]
        [InlineData("SEARCH", 5, 2, 3)]
        [InlineData("search", 0, 2, 1)]
        [InlineData("ADD", 5, 2, 1)]
        public void SearchResultsGoOutInBatches(string operation, int objectCount, int batchSize, int expectedReplies)
        {
            var builder = new ResponseBuilder(new LogManager(null, new RecordingProvider()), batchSize);
            var result = new PowerShellExecutionResult();
            result.Objects.AddRange(Enumerable.Range(0, objectCount).Cast<object>());

            var replies = builder.Build(result, new RequestParams { RequestId = "R" }, operation).Select(JObject.Parse).ToList();

            Assert.Equal(expectedReplies, replies.Count);
            // Joining the batches must give back every object in order.
            Assert.Equal(Enumerable.Range(0, objectCount), replies.SelectMany(r => r["objects"].Values<int>()));
            Assert.All(replies, r => Assert.Equal("SUCCESS", (string)r["status"]));
        }

        [Fact]
        public void ErrorMessagesMakeAFailureReply()
        {
            var builder = new ResponseBuilder(new LogManager(null, new RecordingProvider()), 2);
            var result = new PowerShellExecutionResult();
            result.ErrorMessages.Add("broken");

            var reply = JObject.Parse(Assert.Single(builder.Build(result, new RequestParams(), "ADD")));

            Assert.Equal("FAILURE", (string)reply["status"]);
            Assert.Equal("broken", (string)reply["errorMessages"][0]);
        }

        [Fact]
        public async Task PipesClientGivesNullWhenNoRunnerAnswersInTime()
        {
            var client = new PipesClient(new IPCJsonReader(new IPCStringReader()));

            var started = DateTime.Now;
            var answer = await client.RequestProcessing(new MessageInfo { Data = "{}" }, TimeSpan.FromSeconds(1), Guid.NewGuid().ToString());

            Assert.Null(answer);
            // Either the connect times out after one second or the delay wins; both give null well
            // within ten seconds.
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(10));
        }
    }
}
