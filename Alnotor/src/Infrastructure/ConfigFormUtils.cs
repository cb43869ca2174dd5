/*
 * Reports form errors: ProcessFormException writes the description and exception to the log, then
 * shows a modal error box with the description followed by the exception message. Any failure
 * while logging or showing is swallowed, and a logging failure also skips the box.
 */
using System;


namespace Alnotor.Infrastructure
{
    public class ConfigFormUtils
    {
        /// <summary>
        /// show error message
        /// </summary>
        /// <param name="message"></param>
        public static void ShowErrorMessage(String message)
        {
            System.Windows.MessageBox.Show(message, "Ошибка", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }

        /// <summary>
        /// process application exception
        /// </summary>
        public static void ProcessFormException(String sourceErrorDescription, Exception ex)
        {
            try
            {
                Alnotor.Log.Write(sourceErrorDescription, ex);
                ShowErrorMessage(sourceErrorDescription + ex.Message);
            }
            catch
            { }
        }
    }

}
