/*
 * Runs the DataAnnotations attributes of an object and returns whether it passed, along with each
 * failure message; validateAllProperties is true, so every attribute is checked and not only
 * Required, but properties holding other objects are not validated inside.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace BitacoraHelper.Infrastructure.Validation
{
    public static class ValidationExtensions
    {
        public static bool ValidateModel<T>(
            this T Model,
            out string[] ModelErrors)
            where T : class, new()
        {
            var errors = new List<string>();
            var validationContext = new ValidationContext(Model, null, null);
            var validationResults = new List<ValidationResult>();
            var isValid = Validator.TryValidateObject(Model, validationContext, validationResults, true);
            validationResults.ForEach(x => errors.Add(x.ErrorMessage));
            ModelErrors = errors.ToArray();
            return isValid;
        }
    }
}
