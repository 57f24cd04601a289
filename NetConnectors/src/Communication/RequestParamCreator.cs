/*
 * Turns a request JSON string into request parameters by running each field mapper on one builder,
 * and checks the same JSON through the fields validator.
 */
using Autofac;
using NetConnectors.Communication.FieldsMap;
using NetConnectors.Communication.Interfaces;
using Newtonsoft.Json.Linq;
using SharedModels.Entities;

namespace NetConnectors.Communication
{
    internal class RequestParamCreator : IRequestParamCreator
    {
        IFieldMapper[] _fieldMappers;
        private IFieldsValidator _fieldsValidator;

        public RequestParamCreator(IFieldMapper[] fieldMappers, IFieldsValidator fieldsValidator)
        {
            _fieldMappers = fieldMappers;
            _fieldsValidator = fieldsValidator;
        }

        public RequestParams Create(string json)
        {
            return GetBuilder(json).Build();
        }

        public RequestParams.RequestParamsBuilder GetBuilder(string json)
        {
            // Invalid JSON makes JObject.Parse throw a JsonReaderException, which reaches the
            // caller.
            var jo = JObject.Parse(json);
            var builder = new RequestParams.RequestParamsBuilder();

            foreach (var fieldMapper in _fieldMappers)
            {
                fieldMapper.Fill(builder, jo);
            }
            // The application id is set after all mappers have run, from the connector
            // application.
            builder.SetApplicationID(ConnectorApplication.GetApplicationID());

            return builder;
        }

        public bool ValidateRequest(string json, out string error)
        {
            error = string.Empty;
            // Parses the string again, separately from GetBuilder, so a message that is both built
            // and validated is parsed twice.
            var jo = JObject.Parse(json);
            return _fieldsValidator.Validate(jo, out error);
        }
    }
}
