/*
 * A modal window that starts its view model's server search once loaded and, after closing, hands
 * back the server name that view model holds.
 */
using System.Windows;
using SqlPulse.ViewModels;

namespace SqlPulse.Views
{
    public partial class SqlBrowserDialog : Window
    {
        private readonly SqlBrowserDialogViewModel _viewModel = new SqlBrowserDialogViewModel();

        public SqlBrowserDialog()
        {
            InitializeComponent();
            DataContext = _viewModel;
            // The view model closes the window itself through this action, so Show reads the
            // selection only after ShowDialog returns.
            _viewModel.SetCloseAction(Close);
            Loaded += async (s, e) => await _viewModel.SearchAsync();
        }

        // Shows the dialog modally; returns the chosen server name, or null on Cancel.
        public static string Show(Window owner)
        {
            var dialog = new SqlBrowserDialog { Owner = owner };
            dialog.ShowDialog();
            return dialog._viewModel.SelectedServerName;
        }
    }
}
