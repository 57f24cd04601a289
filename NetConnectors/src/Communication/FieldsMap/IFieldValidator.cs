/*
 * Contract that checks a JSON request and returns an error message through an out parameter.
 */
using Newtonsoft.Json.Linq;

namespace NetConnectors.Communication.FieldsMap
{
    public interface IFieldValidator
    {
        bool Validate(JObject request, out string error);
    }//interface
}
