using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TorleRia.Client.Core.Interfaces;
using TorleRia.Client.Core.Models;

namespace TorleRia.Client.ViewModels;

/// <summary>
/// State and commands of the main window: connect, disconnect, refresh and reset.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly IVpnService _vpnService;
    private readonly IResetService _resetService;
    private readonly ILogger<MainViewModel> _logger;

    [ObservableProperty]
    private ConnectionStatus _status;

    [ObservableProperty]
    private string? _assignedIp;

    [ObservableProperty]
    private string? _errorMessage;

    public MainViewModel(IVpnService vpnService, IResetService resetService, ILogger<MainViewModel> logger)
    {
        _vpnService = vpnService;
        _resetService = resetService;
        _logger = logger;

        _vpnService.StatusChanged += (_, status) => Status = status;

        // VpnService loads the stored configuration from its own constructor, so the first
        // refresh happens here too.
        _ = RefreshStatusCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private Task ConnectAsync() => RunAsync(_vpnService.ConnectAsync);

    [RelayCommand]
    private Task DisconnectAsync() => RunAsync(_vpnService.DisconnectAsync);

    [RelayCommand]
    private Task RefreshStatusAsync() => RunAsync(UpdateStatusAsync);

    [RelayCommand]
    private Task ResetAsync() => RunAsync(async () =>
    {
        await _vpnService.DisconnectAsync();
        await _resetService.ResetForReactivationAsync();
        App.ShowActivationWindow();
        await UpdateStatusAsync();
    });

    private async Task UpdateStatusAsync()
    {
        await _vpnService.GetStatusAsync();
        Status = _vpnService.Status;
        AssignedIp = _vpnService.AssignedIp;
    }

    /// <summary>
    /// Runs a command's work and shows the message of whatever it throws.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        ErrorMessage = null;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Command failed");
            ErrorMessage = ex.Message;
        }
    }
}
