/*
 * Contract for filling a RequestParams builder from values read out of a JSON object.
 */
using Newtonsoft.Json.Linq;
using SharedModels.Entities;

namespace NetConnectors.Communication.FieldsMap
{
    public interface IFieldMapper
    {
        void Fill(RequestParams.RequestParamsBuilder requestParams, JObject json);
    }//interface
}
