/*
 * Copies attributes[0].type into the builder's object type, e.g. {"attributes":[{"type":"user"}]}
 * sets "user"; a missing token gives null, and exceptions are swallowed.
 */
using Newtonsoft.Json.Linq;
using SharedModels.Entities;
using System;

namespace NetConnectors.Communication.FieldsMap
{
    public class ObjTypeMapper : FieldMapper
    {
        protected override void FillMap(RequestParams.RequestParamsBuilder requestParams, JObject json)
        {
            try
            {
                var objType = json?.SelectToken("attributes[0].type")?.ToString();
                requestParams.SetObjType(objType);
            }
            catch (Exception) { };
        }
    }
}
