using System.Windows;
using TorleRia.Client.ViewModels;

namespace TorleRia.Client.Views;

/// <summary>
/// Activation dialog; ShowDialog returns true once the device is activated.
/// </summary>
public partial class ActivationWindow : Window
{
    public ActivationWindow(ActivationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.ActivationCompleted += (_, _) => DialogResult = true;
    }
}
