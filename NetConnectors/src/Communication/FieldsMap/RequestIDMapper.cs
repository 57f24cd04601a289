/*
 * Copies attributes[0].metaData.requestID into the builder's request id; when attributes is absent
 * the token is missing and null is passed, and exceptions are swallowed.
 */
using Newtonsoft.Json.Linq;
using SharedModels.Entities;
using System;

namespace NetConnectors.Communication.FieldsMap
{
    public class RequestIDMapper : FieldMapper
    {
        protected override void FillMap(RequestParams.RequestParamsBuilder requestParams, JObject json)
        {
            try
            {
                var requestId = json?.SelectToken("attributes[0].metaData.requestID")?.ToString();
                requestParams.SetRequestId(requestId);
            }
            catch (Exception) { };
        }
    }
}
