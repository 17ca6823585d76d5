using System.Threading.Tasks;
using System.Windows;
using SqlPulse.Models;
using SqlPulse.ViewModels;

namespace SqlPulse.Views
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel = new MainViewModel();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
            // The connection dialog opens at once, pre-populated with the remembered connection.
            ContentRendered += async (s, e) => await ChangeServerAsync();
        }

        private async void ChangeServer_Click(object sender, RoutedEventArgs e) => await ChangeServerAsync();

        private async void Disconnect_Click(object sender, RoutedEventArgs e) => await _viewModel.DisconnectAsync();

        // A failed connect rethrows from here and is reported by App's unhandled-error handler.
        private async Task ChangeServerAsync()
        {
            var dialogViewModel = new ConnectionDialogViewModel();
            // Empty when not connected, so the remembered connection loads.
            dialogViewModel.Initialize(_viewModel.ServerLabel);
            new ConnectionDialog(dialogViewModel) { Owner = this }.ShowDialog();

            DatabaseConnectionInfo result = dialogViewModel.Result;
            if (result == null)
                return;
            if (_viewModel.IsConnected)
                await _viewModel.DisconnectAsync();
            await _viewModel.ConnectAsync(result.ConnectionString, result.ServerName);
        }
    }
}
