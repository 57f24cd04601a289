/*
 * Copies attributes[0].identityValue into the builder's identity value; null JSON or a missing
 * path passes null, and any exception, including one from the setter, is swallowed.
 */
using Newtonsoft.Json.Linq;
using SharedModels.Entities;
using System;

namespace NetConnectors.Communication.FieldsMap
{
    public class IdentityValueMapper : FieldMapper
    {
        protected override void FillMap(RequestParams.RequestParamsBuilder requestParams, JObject json)
        {
            try
            {
                var identityValue = json?.SelectToken("attributes[0].identityValue")?.ToString();
                requestParams.SetIdentityValue(identityValue);
            }
            catch (Exception) { };
        }
    }
}
