using System.Windows;
using System.Windows.Threading;
using SqlPulse.ExceptionBeautifier;

namespace SqlPulse
{
    public partial class App : Application
    {
        // Reports any error nothing else caught (a failed connect rethrows after setting its
        // status) and keeps the program running.
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(ExceptionStringFormatter.Format(e.Exception), "SqlPulse - Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        }
    }
}
