/*
 * Requires the first attributes entry of a request to hold a metaData value that is present, not
 * null and not an empty object. Each failure, including an exception during the lookup, returns
 * false with a message that echoes the request's id and parentAuditLogId.
 */
using Newtonsoft.Json.Linq;
using System;

namespace NetConnectors.Communication.FieldsMap.Validators
{
    class MetaDataValidator : IFieldValidator
    {
        public bool Validate(JObject request, out string error)
        {
            // The error stays empty on success.
            error = string.Empty;

            try
            {
                // Yields null when attributes, its first element or metaData is missing, for
                // example with {attributes:[]}.
                var token = request.SelectToken("attributes[0].metaData");
                if (token == null)
                {
                    error = $"The 'metaData' property not exist {{attributes:[{{metaData:<-MISSED}}],id:\"{request["id"]}\",parentAuditLogId:\"{request["parentAuditLogId"]}\", ...}}";
                    return false;
                }
                else
                {
                    if (token.Type == JTokenType.Null)
                    {
                        error = $"The 'metaData' property is null {{attributes:[{{metaData:null}}],id:\"{request["id"]}\",parentAuditLogId:\"{request["parentAuditLogId"]}\", ...}}";
                        return false;
                    }
                    else if (token.Type == JTokenType.Object && !token.HasValues)
                    {
                        error = $"The 'metaData' property is empty {{attributes:[{{metaData:{{}}}}],id:\"{request["id"]}\",parentAuditLogId:\"{request["parentAuditLogId"]}\", ...}}";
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
