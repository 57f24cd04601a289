/*
 * Copies the top-level requestCreatedForSyncId into the builder, e.g.
 * {"requestCreatedForSyncId":"abc"} sets "abc"; a missing field passes null, and any exception is
 * swallowed.
 */
using Newtonsoft.Json.Linq;
using SharedModels.Entities;
using System;

namespace NetConnectors.Communication.FieldsMap
{
    public class RequestCreatedForSyncIdMapper : FieldMapper
    {
        protected override void FillMap(RequestParams.RequestParamsBuilder requestParams, JObject json)
        {
            try
            {
                var requestCreatedForSyncId = json?.SelectToken("requestCreatedForSyncId")?.ToString();
                requestParams.SetRequestCreatedForSyncId(requestCreatedForSyncId);
            }
            catch (Exception) { };
        }
    }
}
