/*
 * Builds one set of connection params for each configured queue. Every set repeats the same broker
 * settings and adds that queue's receive and response names, concurrency and queue type.
 */
using RabbitMQOperator.Entities;
using RabbitMQOperator.Interfaces;
using SharedModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RabbitMQOperator.Workers
{
    public class RabbitMQConnectionParamsBuilder : IRabbitMQConnectionParamsBuilder
    {
        /// <summary>
        /// A factory rather than an instance, so the broker settings are whatever it returns when
        /// Build runs.
        /// </summary>
        private readonly Func<RabbitMQBroadcastConnectionParams> _brokerParams;
        private ConfigInstance _config;

        public RabbitMQConnectionParamsBuilder(Func<RabbitMQBroadcastConnectionParams> brokerParams)
        {
            _brokerParams = brokerParams;
        }

        public void SetConfig(ConfigInstance config)
        {
            _config = config;
        }

        /// <summary>
        /// SetConfig must be called first: while _config is null, Build throws. A config with no
        /// queue list gives an empty result, and each queue's Concurrency becomes the receiver's
        /// prefetch count.
        /// </summary>
        public IEnumerable<RabbitMQConnectionParams> Build()
        {
            var broker = _brokerParams();
            // ToList makes the params objects once, so enumerating the result again returns the
            // same instances rather than new ones.
            return (_config.RabbitMQQueues ?? Enumerable.Empty<SharedModels.ConfigEntities.RabbitMQQueue>())
                .Select(queue => new RabbitMQConnectionParams
                {
                    BrokerHost = broker.BrokerHost,
                    Port = broker.Port,
                    VirtualHost = broker.VirtualHost,
                    UserName = broker.UserName,
                    Password = broker.Password,
                    IsTLSEnabled = broker.IsTLSEnabled,
                    ReceiveQueueName = queue.RabbitMQReceiveQueue,
                    SendQueueName = queue.RabbitMQResponseQueue,
                    PrefetchCount = queue.Concurrency,
                    QueueType = queue.QueueType
                })
                .ToList();
        }
    }
}
