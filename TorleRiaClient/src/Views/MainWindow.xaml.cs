using System.Windows;
using TorleRia.Client.ViewModels;

namespace TorleRia.Client.Views;

/// <summary>
/// The main window; its view model holds the state and the commands.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
