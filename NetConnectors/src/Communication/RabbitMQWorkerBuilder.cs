/*
 * Holds connection params and an Autofac container, set through its setters, and builds a data or
 * broadcast worker from them. Build passes whatever the fields hold at that moment, null included,
 * so a setter called later does not reach workers already built.
 */
using System;
using Autofac;
using NetConnectors.Communication.Enums;
using NetConnectors.Communication.Interfaces;
using RabbitMQOperator.Entities;

namespace NetConnectors.Communication
{
    internal class RabbitMQWorkerBuilder : IRabbitMQWorkerBuilder
    {
        RabbitMQConnectionParams _connectionParams;
        IContainer _container;

        public RabbitMQWorkerBuilder()
        {

        }

        public void SetConnectionConfig(RabbitMQConnectionParams connectionParams)
        {
            _connectionParams = connectionParams;
        }

        public IRabbitMQWorker Build(CommunicationTypes communicationType)
        {
            switch(communicationType)
            {
                case CommunicationTypes.BroadcastDashboard: 
                    return new RabbitMQBroadcastWorker(_container, _connectionParams);
                case CommunicationTypes.Data: 
                    return new RabbitMQDataWorker(_container, _connectionParams);
                default:
                    // Any other enum value throws ArgumentException rather than returning null.
                    throw new ArgumentException($"Unknown {nameof(communicationType)} '{communicationType}' in RabbitMQWorkerBuilder->Build");
            }
        }

        public void SetContainer(IContainer container)
        {
            _container = container;
        }
    }
}
