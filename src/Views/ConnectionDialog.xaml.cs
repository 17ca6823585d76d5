using System.Windows;
using SqlPulse.ViewModels;

namespace SqlPulse.Views
{
    public partial class ConnectionDialog : Window
    {
        private readonly ConnectionDialogViewModel _viewModel;

        // Takes an initialized view model; the caller reads its Result after ShowDialog.
        public ConnectionDialog(ConnectionDialogViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            viewModel.SetCloseAction(Close);
            // Raises PasswordChanged, so a remembered password also reaches the view model.
            PasswordInput.Password = viewModel.LoadedPassword;
        }

        // PasswordBox.Password cannot be bound, so every change is passed on by hand.
        private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
            => _viewModel.SetPassword(PasswordInput.Password);
    }
}
