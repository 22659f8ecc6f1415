/*
 * Contract with a single operation that resets the device for reactivation.
 */
namespace TorleRia.Client.Core.Interfaces;

public interface IResetService
{
    Task ResetForReactivationAsync();
}
