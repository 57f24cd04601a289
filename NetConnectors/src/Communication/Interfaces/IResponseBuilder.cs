using SharedModels.Entities;
using System.Collections.Generic;

namespace NetConnectors.Communication.Interfaces
{
    public interface IResponseBuilder
    {
        /// <summary>
        /// The reply messages for a result: one, or for SEARCH one for each batch of objects.
        /// </summary>
        IEnumerable<string> Build(PowerShellExecutionResult result, RequestParams requestParams, string operation);
    }
}
