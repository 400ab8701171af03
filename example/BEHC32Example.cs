// Does the host's part: creates the service, starts its listener on the address given (127.0.0.1 when none),
// prints the ip:port, waits for Enter, then disposes of the service.
using System;
using System.Net;
using BEHC32Service;

static class BEHC32Example
{
    static void Main(string[] args)
    {
        BEHC32TcpService service = new BEHC32TcpService();
        Console.WriteLine(service.GetIpPort(IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1")));
        Console.ReadLine();
        service.Dispose();
    }
}
