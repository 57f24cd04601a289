/*
 * Copies the top-level provisionRequestId into the builder as a string; null JSON or a missing
 * field passes null, and any exception, including one from the setter, is swallowed.
 */
using Newtonsoft.Json.Linq;
using SharedModels.Entities;
using System;

namespace NetConnectors.Communication.FieldsMap
{
    public class ProvisionRequestIdMapper : FieldMapper
    {
        protected override void FillMap(RequestParams.RequestParamsBuilder requestParams, JObject json)
        {
            try
            {
                var provisionRequestId = json?.SelectToken("provisionRequestId")?.ToString();
                requestParams.SetProvisionRequestId(provisionRequestId);
            }
            catch (Exception) { };
        }
    }
}
