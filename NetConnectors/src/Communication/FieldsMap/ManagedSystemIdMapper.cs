/*
 * Copies attributes[0].metaData.managedSystemId into the builder; null JSON or a missing token
 * passes null to the setter, and any exception is swallowed, so the caller's loop over mappers
 * keeps going.
 */
using Newtonsoft.Json.Linq;
using SharedModels.Entities;
using System;

namespace NetConnectors.Communication.FieldsMap
{
    public class ManagedSystemIdMapper : FieldMapper
    {
        protected override void FillMap(RequestParams.RequestParamsBuilder requestParams, JObject json)
        {
            try
            {
                var managedSystemId = json?.SelectToken("attributes[0].metaData.managedSystemId")?.ToString();
                requestParams.SetManagedSystemId(managedSystemId);
            }
            catch (Exception) { };
        }
    }
}
