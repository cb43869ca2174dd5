/*
 * Validation rule that hands each check to the OnValidate subscriber and reports the value as
 * valid when no handler is attached.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Alnotor.Infrastructure.Forms
{
    internal class CustomValitationRule : ValidationRule
    {
        public event OnValidateEventHandler OnValidate;

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (OnValidate != null)
            {
                return OnValidate(value, cultureInfo);
            }
            return new ValidationResult(true, null);
        }
    }
}
