/*
 * Contract for installing CA and device certificates from PEM text, checking for them, and
 * removing them.
 */
namespace TorleRia.Client.Core.Interfaces;

public interface ICertificateService
{
    Task InstallCaCertificateAsync(string pemCertificate);
    Task InstallDeviceCertificateAsync(string pemCertificate, string? password = null);
    bool AreCertificatesInstalled();
    Task RemoveCertificatesAsync();
}
