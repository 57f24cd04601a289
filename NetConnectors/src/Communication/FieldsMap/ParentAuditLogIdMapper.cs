/*
 * Copies the top-level parentAuditLogId into the builder; a number such as 42 becomes "42" via
 * ToString, a missing field gives null, and any exception is swallowed.
 */
using Newtonsoft.Json.Linq;
using SharedModels.Entities;
using System;

namespace NetConnectors.Communication.FieldsMap
{
    public class ParentAuditLogIdMapper : FieldMapper
    {
        protected override void FillMap(RequestParams.RequestParamsBuilder requestParams, JObject json)
        {
            try
            {
                var parentAuditLogId = json?.SelectToken("parentAuditLogId")?.ToString();
                requestParams.SetParentAuditLogId(parentAuditLogId);
            }
            catch (Exception) { };
        }
    }
}
