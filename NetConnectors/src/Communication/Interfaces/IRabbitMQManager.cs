/*
 * Contract for a disposable manager that takes an Autofac container, receives collections of
 * RabbitMQ connection parameters through two update methods and checks connections.
 */
using System;
using System.Collections.Generic;
using Autofac;
using RabbitMQOperator.Entities;

namespace NetConnectors.Communication.Interfaces
{
    public interface IRabbitMQManager : IDisposable
    {
        void SetContainer(IContainer container);

        void UpdateConnections(IEnumerable<RabbitMQConnectionParams> connections);
        void UpdateConfig(IEnumerable<RabbitMQConnectionParams> connections);

        void CheckConnection();
    }//interface
}
