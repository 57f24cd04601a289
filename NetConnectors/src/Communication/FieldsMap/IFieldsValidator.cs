/*
 * A JSON request validator contract, a separate type with the same signature as IFieldValidator.
 */
using Newtonsoft.Json.Linq;

namespace NetConnectors.Communication.FieldsMap
{
    public interface IFieldsValidator
    {
        bool Validate(JObject request, out string error);
    }//interface
}
