/*
 * Tests a connector service at two levels. The first three tests start a real service against a
 * live broker, then check its consumer counts and log lines while the broker drops connections,
 * bad messages arrive and the settings file changes. The other tests use fakes and temporary files
 * to check the worker manager, the connection-params builder, the request validators and the
 * configurator's change signals. The job tests share one queue and the service settings file, and
 * Settings puts that file back when it is disposed.
 */
using ConfigManager;
using CryptCmdlet.API;
using CryptCmdlet.Workers;
using LogCmdlet.API;
using NetConnectors;
using NetConnectors.Communication;
using NetConnectors.Communication.Enums;
using NetConnectors.Communication.FieldsMap;
using NetConnectors.Communication.FieldsMap.Validators;
using NetConnectors.Communication.Interfaces;
using Newtonsoft.Json.Linq;
using RabbitMQOperator.Entities;
using RabbitMQOperator.Workers;
using SharedModels;
using SharedModels.ConfigEntities;
using SharedModels.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autofac;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service as the service host runs it: OnStart, then OnStop.
    /// </summary>
    class TestService : ConnectorService
    {
        /// <summary>
        /// OnStart gets null as its argument array.
        /// </summary>
        public void Start() => OnStart(null);
        public void Stop() => OnStop();
        /// <summary>
        /// Invokes the private timer handler through reflection, with a null sender, so the
        /// connection check runs at once instead of waiting for the timer. If the handler is
        /// renamed, GetMethod returns null and Invoke throws a NullReferenceException.
        /// </summary>
        public void TimerTick() => typeof(ConnectorService)
            .GetMethod("_connectionCheckTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(this, new object[] { null, EventArgs.Empty });
    }

    /// <summary>
    /// Changes the settings file that the service reads, and puts it back on Dispose.
    /// </summary>
    sealed class Settings : IDisposable
    {
        /// <summary>
        /// The snapshot is taken once, at construction, so Dispose restores the file as it was
        /// before any Change, however many changes were made.
        /// </summary>
        private readonly string _original = File.ReadAllText(ConfigHelper.GetPath());

        /// <summary>
        /// Reads the file fresh on each call, so successive changes stack on one another.
        /// </summary>
        public void Change(Action<JObject> change)
        {
            var settings = JObject.Parse(File.ReadAllText(ConfigHelper.GetPath()));
            change(settings);
            File.WriteAllText(ConfigHelper.GetPath(), settings.ToString());
        }

        public void Dispose()
        {
            File.WriteAllText(ConfigHelper.GetPath(), _original);
        }
    }

    /// <summary>
    /// xUnit does not run tests in the same collection in parallel. These tests share the broker
    /// queue and the settings file, so they must not overlap.
    /// </summary>
    [Collection("service")]
    public class ServiceJobTests
    {
        /// <summary>
        /// The queue the started service is expected to consume from.
        /// </summary>
        private const string Queue = "connector1.requests";

        [Fact]
        public void StartsConsumingReconnectsOnTimerAndStops()
        {
            using var logService = new LogServiceProcess();
            var service = new TestService();
            service.Start();
            try
            {
                Assert.NotNull(logService.WaitFor("Starting service"));
                Assert.True(Broker.WaitUntil(() => Broker.ConsumerCount(Queue) == 1));

                // Closes every broker connection with the reason "lost", so the consumer
                // disappears and the service should log a broker error.
                Process.Start("rabbitmqctl", "close_all_connections lost").WaitForExit();
                Assert.True(Broker.WaitUntil(() => Broker.ConsumerCount(Queue) == 0));
                Assert.NotNull(logService.WaitFor("Broker error"));
                // The tick runs synchronously, so the consumer count is asserted directly, without
                // WaitUntil.
                service.TimerTick();
                Assert.Equal(1u, Broker.ConsumerCount(Queue));
            }
            finally
            {
                // Stop sits in finally so that a failed assert does not leave a consumer on the
                // queue for the next test.
                service.Stop();
            }

            Assert.Equal(0u, Broker.ConsumerCount(Queue));
        }

        [Fact]
        public void StopsWhileAMessageIsNackedOverAndOverWithNoBrokerError()
        {
            using var logService = new LogServiceProcess();
            using var requester = new Requester();
            var service = new TestService();
            service.Start();
            try
            {
                Assert.True(Broker.WaitUntil(() => Broker.ConsumerCount(Queue) == 1));
                // Two at once, so that the consumer is always busy with one of them.
                requester.Publish(string.Empty, Queue, "this is not json", "C-NACK1", null);
                // Neither body is JSON, so both messages are expected to be nacked and delivered
                // again and again.
                requester.Publish(string.Empty, Queue, "this is not json", "C-NACK2", null);
                Assert.NotNull(logService.WaitFor("Sending NAck"));

                // Stop runs on a task with a 10000 ms limit, so a hang fails the test instead of
                // blocking the run.
                Assert.True(Task.Run(service.Stop).Wait(10000));
                Assert.Equal(0u, Broker.ConsumerCount(Queue));
                // Expects no log line containing "' closed: " within 2000 ms of stopping.
                Assert.Null(logService.WaitFor("' closed: ", 2000));
            }
            finally
            {
                // Purges the nacked messages so that they cannot reach the consumer of a later
                // test.
                using var connection = Broker.Connect();
                using var channel = connection.CreateModel();
                channel.QueuePurge(Queue);
            }
        }

        [Fact]
        public void FollowsSettingsChangesWithoutRestart()
        {
            using var logService = new LogServiceProcess();
            using var settings = new Settings();
            var service = new TestService();
            service.Start();
            try
            {
                // Appends a second queue entry. If the file starts with one queue, this entry sits
                // at index 1, which the third change removes.
                settings.Change(s => ((JArray)s["RabbitMQQueues"]).Add(JObject.FromObject(new { RabbitMQReceiveQueue = "connector1.added", RabbitMQResponseQueue = "connector1.added.out", Concurrency = 1, QueueType = "quorum" })));
                Assert.True(Broker.WaitUntil(() => Broker.ConsumerCount("connector1.added") == 1));

                // Disabling the broker must drop the consumers of both queues.
                settings.Change(s => s["IsRabbitMQEnabled"] = false);
                Assert.True(Broker.WaitUntil(() => Broker.ConsumerCount("connector1.added") + Broker.ConsumerCount(Queue) == 0));

                // Both edits go in one write, so the service sees them as one change.
                settings.Change(s => { s["IsRabbitMQEnabled"] = true; ((JArray)s["RabbitMQQueues"]).RemoveAt(1); });
                Assert.True(Broker.WaitUntil(() => Broker.ConsumerCount(Queue) == 1));
                Assert.Equal(0u, Broker.ConsumerCount("connector1.added"));
            }
            finally
            {
                service.Stop();
            }
        }
    }

    public class ServiceRuleTests
    {
        /// <summary>
        /// Derives the receive queue from the send queue, for example "q1" gives "q1.in".
        /// </summary>
        private static RabbitMQConnectionParams Params(string queue, string host = "hostA", ushort prefetch = 1)
        {
            return new RabbitMQConnectionParams { SendQueueName = queue, ReceiveQueueName = queue + ".in", BrokerHost = host, PrefetchCount = prefetch };
        }

        [Fact]
        public void ManagerAddsDropsAndUpdatesWorkersByQueueAndHost()
        {
            var data = new FakeWorkerBuilder();
            var broadcast = new FakeWorkerBuilder();
            var manager = new RabbitMQManager(data, broadcast, new LogManager(null, new RecordingProvider()));

            manager.UpdateConnections(new[] { Params("q1"), Params("q2") });
            // The second update drops q1, names q2 as "Q2" with prefetch 5, and adds q3 on a new
            // host.
            manager.UpdateConnections(new[] { Params("Q2", prefetch: 5), Params("q3", "hostB") });

            // Built keeps creation order. Three workers means "Q2" matched the existing q2 worker
            // instead of getting a new one.
            Assert.Equal(new[] { "q1", "q2", "q3" }, data.Built.Select(w => w.ConnectionParams.SendQueueName));
            Assert.True(data.Built.All(w => w.Started));
            // Only q1 was dropped, so only its worker is disposed.
            Assert.Equal(new[] { true, false, false }, data.Built.Select(w => w.Disposed));
            // The prefetch change on q2 reaches its existing worker through OnConcurrencyChanged.
            Assert.Equal(new ushort[] { 5 }, data.Built[1].ConcurrencyChanges);
            // One broadcast worker is built per distinct host: hostA, then hostB.
            Assert.Equal(new[] { "hostA", "hostB" }, broadcast.Built.Select(w => w.ConnectionParams.BrokerHost));
            Assert.All(broadcast.Built, w => Assert.False(w.Disposed));

            // Disposing the manager must dispose every data and broadcast worker.
            manager.Dispose();
            Assert.True(data.Built.Concat(broadcast.Built).All(w => w.Disposed));
        }

        [Fact]
        public void ParamsBuilderMakesOneParamsPerQueueWithThePasswordDecrypted()
        {
            var crypt = new SymmetricCrypt(new DPAPIWorker());
            var file = Path.GetTempFileName();
            // The password is stored as "enc:" followed by the ciphertext, and the built params
            // must carry it decrypted as "pa55".
            File.WriteAllText(file, JObject.FromObject(new
            {
                RabbitMQHost = "broker",
                RabbitMQPort = 5671,
                RabbitMQUsername = "user",
                RabbitMQPassword = "enc:" + crypt.EncryptToString("pa55", null, null),
                IsTLSEnabled = true,
                RabbitMQQueues = new[]
                {
                    new { RabbitMQReceiveQueue = "in1", RabbitMQResponseQueue = "out1", Concurrency = 3, QueueType = "quorum" },
                    new { RabbitMQReceiveQueue = "in2", RabbitMQResponseQueue = "out2", Concurrency = 1, QueueType = "classic" }
                }
            }).ToString());
            using var configurator = new Configurator<ConfigInstance>(file);
            var builder = new RabbitMQConnectionParamsBuilder(() => new RabbitMQBroadcastConnectionParams(configurator, crypt));
            // The config is set before Build, which reads it.
            builder.SetConfig(configurator.Config);

            var built = builder.Build().ToList();

            // Each queue entry gives one params, in file order. Concurrency maps to PrefetchCount,
            // the receive queue to ReceiveQueueName and the response queue to SendQueueName.
            Assert.Equal(new[] { "in1/out1/3/quorum", "in2/out2/1/classic" }, built.Select(p => $"{p.ReceiveQueueName}/{p.SendQueueName}/{p.PrefetchCount}/{p.QueueType}"));
            // The connection settings are copied into every params.
            Assert.All(built, p => Assert.Equal("broker:5671 user pa55 True", $"{p.BrokerHost}:{p.Port} {p.UserName} {p.Password} {p.IsTLSEnabled}"));
        }

        [Theory]
        [InlineData("{}", "The 'attributes' property not exist")]
        [InlineData("{\"attributes\":[]}", "The 'attributes' property is not a non-empty array")]
        [InlineData("{\"attributes\":{\"a\":1}}", "The 'attributes' property is not a non-empty array")]
        [InlineData("{\"attributes\":[{}]}", "The 'metaData' property not exist")]
        [InlineData("{\"attributes\":[{\"metaData\":{}}]}", "The 'metaData' property is empty")]
        [InlineData("{\"attributes\":[{\"metaData\":{\"requestID\":\"\"}}]}", "The 'requestID' property is empty")]
        [InlineData("{\"attributes\":[{\"metaData\":{\"requestID\":\"R1\"}}]}", "")]
        public void ValidatorsReportTheFirstMissingPart(string request, string expectedError)
        {
            // The validators run in this order, and each InlineData case fails at the first
            // missing part.
            var validator = new FieldsValidator(new IFieldValidator[] { new AttributesValidator(), new MetaDataValidator(), new RequestIDValidator() });

            var valid = validator.Validate(JObject.Parse(request), out var error);

            // Validate returns true only for the case that expects an empty error.
            Assert.Equal(expectedError == "", valid);
            // StartsWith lets the message carry more text after the expected prefix.
            Assert.StartsWith(expectedError, error);
        }

        [Fact]
        public void ConfiguratorSignalsOnlyChangedProperties()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "{\"LogLevel\":1,\"RabbitMQQueues\":[{\"RabbitMQReceiveQueue\":\"a\",\"Concurrency\":1}]}");
            using var configurator = new Configurator<ConfigInstance>(file);
            var levels = new List<int>();
            var queueChanges = new List<ConfigCollection<RabbitMQQueue>>();
            var errors = new List<string>();
            configurator.OnPropertyChanged(c => c.LogLevel).Subscribe(levels.Add);
            configurator.OnPropertyChanged(c => c.RabbitMQQueues).Subscribe(queueChanges.Add);
            configurator.OnConfigError += (s, e) => errors.Add(e.Message);

            // The first reload changes LogLevel from 1 to 2 and renames the queue from "a" to "A".
            File.WriteAllText(file, "{\"LogLevel\":2,\"RabbitMQQueues\":[{\"RabbitMQReceiveQueue\":\"A\",\"Concurrency\":1}]}");
            configurator.Reload();
            // The second reload changes only Concurrency, from 1 to 2.
            File.WriteAllText(file, "{\"LogLevel\":2,\"RabbitMQQueues\":[{\"RabbitMQReceiveQueue\":\"A\",\"Concurrency\":2}]}");
            configurator.Reload();
            // Truncated JSON, so this reload should raise OnConfigError.
            File.WriteAllText(file, "{\"LogLevel\":");
            configurator.Reload();

            // LogLevel signals once: the second reload leaves it unchanged and the third fails.
            Assert.Equal(new[] { 2 }, levels);
            // The queues signal once, with Concurrency 2. So the case-only rename did not count as
            // a change, but the concurrency change did.
            Assert.Equal(2, Assert.Single(queueChanges)[0].Concurrency);
            // The hash matches a collection built with lowercase "a", so the casing of the receive
            // queue name does not change the hash.
            Assert.Equal(new ConfigCollection<RabbitMQQueue> { new RabbitMQQueue { RabbitMQReceiveQueue = "a", Concurrency = 2 } }.GetHashCode(), configurator.Config.RabbitMQQueues.GetHashCode());
            Assert.Single(errors);
            // After the failed reload, the last good config stays in place.
            Assert.Equal(2, configurator.Config.LogLevel);
        }

        /// <summary>
        /// Records the calls the manager makes, so that tests can assert on them instead of opening
        /// broker connections.
        /// </summary>
        private class FakeWorker : IRabbitMQWorker
        {
            public RabbitMQConnectionParams ConnectionParams { get; set; }
            public bool Started, Disposed;
            public readonly List<ushort> ConcurrencyChanges = new List<ushort>();
            public void Start() => Started = true;
            public void Dispose() => Disposed = true;
            public void OnConcurrencyChanged(ushort newConcurrencyValue) => ConcurrencyChanges.Add(newConcurrencyValue);
            /// <summary>
            /// Replaces the params, which is how the manager's updates become visible in
            /// ConnectionParams.
            /// </summary>
            public void UpdateConfig(RabbitMQConnectionParams connectionParams) => ConnectionParams = connectionParams;
            public void CheckConnection()
            {
            }
        }

        /// <summary>
        /// Each Build snapshots the params from the last SetConnectionConfig and records the worker
        /// in Built. The communication type is ignored.
        /// </summary>
        private class FakeWorkerBuilder : IRabbitMQWorkerBuilder
        {
            private RabbitMQConnectionParams _params;
            public readonly List<FakeWorker> Built = new List<FakeWorker>();
            public void SetConnectionConfig(RabbitMQConnectionParams connectionParams) => _params = connectionParams;
            public void SetContainer(IContainer container)
            {
            }

            public IRabbitMQWorker Build(CommunicationTypes communicationType)
            {
                var worker = new FakeWorker { ConnectionParams = _params };
                Built.Add(worker);
                return worker;
            }
        }
    }
}
