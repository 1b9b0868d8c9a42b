/*
 * Chooses the HTTP handler for agent calls: bootstrap calls, or any call with signing mutual TLS
 * turned off, get a plain handler; otherwise the handler presents the client certificate that
 * CertificateSelector resolves from the transport settings.
 */
using SolleTor.Keeper.Core;
using SolleTor.Keeper.Core.Contracts;
using SolleTor.Keeper.Core.Security;
using System.Net.Security;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace SolleTor.Keeper.Windows.Security;

[SupportedOSPlatform("windows")]
public static class CertificateTransport
{
    public static HttpMessageHandler CreateHandler(AgentConfiguration configuration, bool isBootstrap)
    {
        var mtls = configuration.CertificateTransport.MutualTlsForSigningEnabled && !isBootstrap;
        if (!mtls)
        {
            return new HttpClientHandler();
        }

        var selector = new CertificateSelector();
        var selection = selector.Resolve(configuration.CertificateTransport);

        // Manual mode makes the handler send only the certificates added to ClientCertificates.
        var handler = new HttpClientHandler
        {
            ClientCertificateOptions = ClientCertificateOption.Manual
        };
        handler.ClientCertificates.Add(selection.ClientCertificate);
        return handler;
    }
}
