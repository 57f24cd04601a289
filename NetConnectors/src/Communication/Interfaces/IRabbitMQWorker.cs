/*
 * Disposable worker contract bound to one RabbitMQ connection parameter set, which it exposes and
 * can update, with start, connection check and ushort concurrency notification.
 */
using System;
using Autofac;
using NetConnectors.Communication.Enums;
using RabbitMQOperator.Entities;

namespace NetConnectors.Communication.Interfaces
{
    public interface IRabbitMQWorker : IDisposable
    {
        void Start();

        void UpdateConfig(RabbitMQConnectionParams connectionParams);
        void CheckConnection();
        RabbitMQConnectionParams ConnectionParams { get; }

        void OnConcurrencyChanged(ushort newConcurrencyValue);
    }//interface
}
