/*
 * Turns a runner result into the JSON reply messages for one request. Build sets one status for
 * the whole result, splits the objects into batches only for a SEARCH operation with a positive
 * batch size, and serializes one message per batch. Each message carries the same request ID,
 * status and error list, plus that batch's slice of objects, its 1-based number and the batch
 * count.
 */
using LogCmdlet.API.Interfaces;
using NetConnectors.Communication.Interfaces;
using Newtonsoft.Json;
using SharedModels.Entities;
using SharedModels.Enums;
using SharedModels.LorneTixEntities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NetConnectors.Communication
{
    internal class ResponseBuilder : IResponseBuilder
    {
        private readonly ILogManager _logManager;
        private readonly int _batchSize;

        public ResponseBuilder(ILogManager logManager, int batchSize)
        {
            _logManager = logManager;
            _batchSize = batchSize;
        }

        public IEnumerable<string> Build(PowerShellExecutionResult result, RequestParams requestParams, string operation)
        {
            // Any error message at all marks every batch FAILURE, even when objects came back too.
            var status = result.ErrorMessages.Count > 0 ? PowershellResponseStatus.FAILURE : PowershellResponseStatus.SUCCESS;
            var objects = result.Objects ?? new List<object>();
            // Any other operation, or a batch size of zero, gets one batch holding every object;
            // the Max with 1 keeps the divisor above zero when there are no objects.
            var batchSize = string.Equals(operation, Constants.Operations.Search, StringComparison.OrdinalIgnoreCase) && _batchSize > 0
                ? _batchSize
                : Math.Max(objects.Count, 1);
            // Ceiling division with a floor of one: 250 objects with a batch size of 100 give (250
            // + 99) / 100 = 3 batches, and no objects still give one reply with an empty list.
            var batchCount = Math.Max((objects.Count + batchSize - 1) / batchSize, 1);
            _logManager.WriteDBLog((int)LogLevel.Debug, $"Building {batchCount} response(s) with status {status}", requestID: requestParams.RequestId);

            // ToList serializes every batch here, once, instead of again on each enumeration by
            // the caller.
            return Enumerable.Range(0, batchCount).Select(batch => JsonConvert.SerializeObject(new
            {
                requestID = requestParams.RequestId,
                operation,
                status = status.ToString(),
                errorMessages = result.ErrorMessages,
                objects = objects.Skip(batch * batchSize).Take(batchSize),
                batch = batch + 1,
                batchCount
            })).ToList();
        }
    }
}
