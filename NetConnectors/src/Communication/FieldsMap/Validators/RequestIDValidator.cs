using Newtonsoft.Json.Linq;
using System;

namespace NetConnectors.Communication.FieldsMap.Validators
{
    class RequestIDValidator : IFieldValidator
    {
        public bool Validate(JObject request, out string error)
        {
            error = string.Empty;

            try
            {
                var token = request.SelectToken("attributes[0].metaData.requestID");
                if (token == null)
                {
                    error = $"The 'requestID' property not exist {{attributes:[{{metaData:{{requestID:<-MISSED}}}}],id:\"{request["id"]}\",parentAuditLogId:\"{request["parentAuditLogId"]}\", ...}}";
                    return false;
                }
                else
                {
                    if (token.Type == JTokenType.Null)
                    {
                        error = $"The 'requestID' property is null {{attributes:[{{metaData:{{requestID:null}}}}],id:\"{request["id"]}\",parentAuditLogId:\"{request["parentAuditLogId"]}\", ...}}";
                        return false;
                    }
                    else if (token.Type == JTokenType.String && string.IsNullOrEmpty(token.ToString()))
                    {
                        error = $"The 'requestID' property is empty {{attributes:[{{metaData:{{requestID:\"\"}}}}],id:\"{request["id"]}\",parentAuditLogId:\"{request["parentAuditLogId"]}\", ...}}";
                        return false;
                    }//if
                }//else
            }
            catch (Exception ex)
            {
                error = "Could not validate the  'attributes' property, Exception: " + ex;
                return false;
            }//catch

            return true;
        }//Validate
    }//class
}
