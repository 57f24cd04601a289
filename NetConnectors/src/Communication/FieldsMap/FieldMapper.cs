/*
 * Base for mappers that copy one value from a request JSON object into a request parameter
 * builder; Fill just forwards to FillMap.
 */
using Newtonsoft.Json.Linq;
using SharedModels.Entities;

namespace NetConnectors.Communication.FieldsMap
{
    public abstract class FieldMapper : IFieldMapper
    {
        public void Fill(RequestParams.RequestParamsBuilder requestParams, JObject json)
        {
            FillMap(requestParams, json);
        }

        protected abstract void FillMap(RequestParams.RequestParamsBuilder requestParams, JObject json);
    }
}
