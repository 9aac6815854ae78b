// Stand-in for the Windows Runtime API (Windows.Networking.HostName), which no package serves here.
using System.Net;
using System.Net.Sockets;

namespace Windows.Networking;

public enum HostNameType
{
    DomainName,
    Ipv4,
    Ipv6
}

public sealed class HostName
{
    public HostName(string hostName)
    {
        RawName = hostName;
        Type = !IPAddress.TryParse(hostName, out var address) ? HostNameType.DomainName
            : address.AddressFamily == AddressFamily.InterNetwork ? HostNameType.Ipv4
            : HostNameType.Ipv6;
    }

    public string RawName { get; }

    public HostNameType Type { get; }
}
