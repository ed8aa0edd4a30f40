using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace Solvedex.Desktop.Networking;

/// <summary>
/// Manejador HTTP que conecta primero por IPv4 y solo después por IPv6, para redes donde IPv6
/// está anunciado pero no llega a internet y cada llamada esperaría su timeout.
/// </summary>
public static class Ipv4FirstHttpHandler
{
    public static HttpMessageHandler Create() => new SocketsHttpHandler
    {
        ConnectCallback = async (context, cancellationToken) =>
        {
            var addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, cancellationToken);
            Exception? last = null;
            foreach (var address in addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1))
            {
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), cancellationToken);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch (Exception ex)
                {
                    socket.Dispose();
                    last = ex;
                }
            }
            throw last ?? new SocketException((int)SocketError.HostNotFound);
        },
    };
}
