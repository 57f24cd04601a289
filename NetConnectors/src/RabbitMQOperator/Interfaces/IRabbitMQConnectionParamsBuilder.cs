using RabbitMQOperator.Entities;
using SharedModels;
using System.Collections.Generic;

namespace RabbitMQOperator.Interfaces
{
    public interface IRabbitMQConnectionParamsBuilder
    {
        void SetConfig(ConfigInstance config);

        /// <summary>
        /// One params for each configured queue.
        /// </summary>
        IEnumerable<RabbitMQConnectionParams> Build();
    }
}
