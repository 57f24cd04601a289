/*
 * Builder contract that takes connection parameters and an Autofac container and builds an
 * IRabbitMQWorker for a given communication type.
 */
using Autofac;
using NetConnectors.Communication.Enums;
using RabbitMQOperator.Entities;

namespace NetConnectors.Communication.Interfaces
{
    public interface IRabbitMQWorkerBuilder
    {
        void SetConnectionConfig(RabbitMQConnectionParams connectionParams);
        void SetContainer(IContainer container);
        IRabbitMQWorker Build(CommunicationTypes communicationType);
    }//interface
}
