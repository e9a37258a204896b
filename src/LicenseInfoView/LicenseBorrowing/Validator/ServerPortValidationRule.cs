/*
 * WPF binding rule that checks the bound port with LicBorValidator.IsServerPortValid; a value that
 * is not a string arrives as null and fails with the range message.
 */
using System.Globalization;
using System.Windows.Controls;

namespace torneTec.SessionManagerGUI.LicenseInfoView.LicenseBorrowing.Validator
{
    class ServerPortValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string nperiod = value as string;
            string message;
            bool isValid = LicBorValidator.IsServerPortValid(nperiod, out message);
            ValidationResult valRes = new ValidationResult(isValid, message);
            return valRes;
        }
    }
}
