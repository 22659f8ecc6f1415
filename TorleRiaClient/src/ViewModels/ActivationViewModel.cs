using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TorleRia.Client.Core.Interfaces;

namespace TorleRia.Client.ViewModels;

/// <summary>
/// Takes the activation code and provisions the device through the VPN service.
/// </summary>
public partial class ActivationViewModel : ObservableObject
{
    private readonly IVpnService _vpnService;
    private readonly ILogger<ActivationViewModel> _logger;

    [ObservableProperty]
    private string _activationCode = string.Empty;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Raised once the device is activated and provisioned.
    /// </summary>
    public event EventHandler? ActivationCompleted;

    public ActivationViewModel(IVpnService vpnService, ILogger<ActivationViewModel> logger)
    {
        _vpnService = vpnService;
        _logger = logger;
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        ErrorMessage = null;
        try
        {
            // The service checks the code itself, so an empty one shows its message.
            await _vpnService.InitializeAsync(ActivationCode);
            ActivationCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Activation failed");
            ErrorMessage = ex.Message;
        }
    }
}
