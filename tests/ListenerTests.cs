/*
 * Checks the listener's lifetime in BEHC32TcpService: each GetIpPort call opens a fresh loopback
 * port and shuts the earlier one, a client that half-closes is disconnected, and Dispose stops the
 * last listener.
 */
using System.Net;
using System.Net.Sockets;
using BEHC32Service;
using Xunit;

public class ListenerTests
{
    /// <summary>
    /// Reports whether a TCP connect succeeds on the port after the colon in "ip:port"; a refused
    /// connect throws SocketException and yields false.
    /// </summary>
    static bool Accepts(string ipPort)
    {
        try
        {
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, int.Parse(ipPort.Split(':')[1]));
                return true;
            }
        }
        catch (SocketException)
        {
            return false;
        }
    }

    [Fact]
    public void GetIpPortListensOnANewPortUntilDisposed()
    {
        BEHC32TcpService service = new BEHC32TcpService();
        string first = service.GetIpPort(IPAddress.Loopback);
        Assert.Matches(@"^127\.0\.0\.1:\d+$", first);
        Assert.True(Accepts(first));

        string second = service.GetIpPort(IPAddress.Loopback);
        Assert.NotEqual(first, second);
        Assert.True(Accepts(second));
        // Shows that a second GetIpPort call closes the listener the first call opened.
        Assert.False(Accepts(first));

        // a client that closes its side gets the connection closed, not received from forever
        using (TcpClient client = new TcpClient())
        {
            client.Connect(IPAddress.Loopback, int.Parse(second.Split(':')[1]));
            client.Client.Shutdown(SocketShutdown.Send);
            client.ReceiveTimeout = 10000;
            // Read returns 0 only once the service closes its side; the 10-second ReceiveTimeout
            // makes the test fail instead of hanging.
            Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
        }

        service.Dispose();
        Assert.False(Accepts(second));
    }
}
