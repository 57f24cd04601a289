/*
 * Turns a JSON string into RequestParams or its builder, and validates that JSON, returning an
 * error message.
 */
using SharedModels.Entities;

namespace NetConnectors.Communication.Interfaces
{
    public interface IRequestParamCreator
    {
        RequestParams Create(string json);
        RequestParams.RequestParamsBuilder GetBuilder(string json);

        bool ValidateRequest(string json, out string error);
    }
}
