/*
 * Partial field validator type whose parameterless constructor does nothing, so creating it needs
 * no setup.
 */
using Newtonsoft.Json.Linq;

namespace NetConnectors.Communication.FieldsMap.Validators
{
    partial class AttributesValidator : IFieldValidator
    {
        public AttributesValidator()
        {
        }
    }
}
