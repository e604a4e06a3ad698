// Stand-in for the host's network status on Linux. Uno's ConnectionProfile asks an
// IConnectionProfileExtension for the connectivity level and, without one, pings a remote host,
// which reports "no network" wherever that host is out of reach. This extension answers from the
// machine's real state: internet access while a network interface other than loopback is up.
// Uno's own NetworkInformation already raises NetworkStatusChanged when that state changes.
// The extension interface is internal to Uno, so the instance is a DispatchProxy of it.
using System.Net.NetworkInformation;
using System.Reflection;
using Uno.Foundation.Extensibility;
using Windows.Networking.Connectivity;

namespace PelvaDex.App.Stubs;

public class NetworkLevelExtension : DispatchProxy
{
    public static void Register()
    {
        var type = typeof(ConnectionProfile).Assembly.GetType(
            "Windows.Networking.Connectivity.IConnectionProfileExtension", throwOnError: true)!;
        ApiExtensibility.Register(type, _ => DispatchProxy.Create(type, typeof(NetworkLevelExtension)));
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
        NetworkInterface.GetIsNetworkAvailable()
            ? NetworkConnectivityLevel.InternetAccess
            : NetworkConnectivityLevel.None;
}
