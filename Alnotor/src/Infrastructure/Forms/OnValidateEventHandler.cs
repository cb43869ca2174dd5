using System.Globalization;
using System.Windows.Controls;

namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Validation logic that CustomValitationRule raises.
    /// </summary>
    public delegate ValidationResult OnValidateEventHandler(object value, CultureInfo cultureInfo);
}
