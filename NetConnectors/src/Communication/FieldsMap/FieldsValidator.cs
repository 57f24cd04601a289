/*
 * Chains field validators over one request, stopping at the first failure and returning that
 * validator's error.
 */
using Newtonsoft.Json.Linq;
using NetConnectors.Communication.FieldsMap;

namespace NetConnectors.Communication.FieldsMap
{
    class FieldsValidator : IFieldsValidator
    {
        private IFieldValidator[] validators;

        public FieldsValidator(IFieldValidator[] fieldValidators)
        {
            // A null array becomes empty, so Validate then returns true with an empty error.
            validators = fieldValidators ?? new IFieldValidator[0];
        }

        public bool Validate(JObject request, out string error)
        {
            error = string.Empty;

            foreach (var item in validators)
            {
                // Each call overwrites error, so a full pass leaves whatever the last validator
                // wrote.
                if (!item.Validate(request, out error))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
