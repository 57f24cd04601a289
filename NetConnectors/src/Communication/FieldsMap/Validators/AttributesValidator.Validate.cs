using Newtonsoft.Json.Linq;

namespace NetConnectors.Communication.FieldsMap.Validators
{
    partial class AttributesValidator
    {
        /// <summary>
        /// Fails a request without a non-empty 'attributes' array.
        /// </summary>
        public bool Validate(JObject request, out string error)
        {
            error = string.Empty;
            var token = request["attributes"];
            if (token == null)
            {
                error = $"The 'attributes' property not exist {{attributes:<-MISSED,id:\"{request["id"]}\",parentAuditLogId:\"{request["parentAuditLogId"]}\", ...}}";
                return false;
            }

            if (token.Type != JTokenType.Array || !token.HasValues)
            {
                error = $"The 'attributes' property is not a non-empty array {{attributes:{token.ToString(Newtonsoft.Json.Formatting.None)},id:\"{request["id"]}\",parentAuditLogId:\"{request["parentAuditLogId"]}\", ...}}";
                return false;
            }

            return true;
        }
    }
}
