// Stand-in for the Windows Runtime API Windows.Networking.Connectivity, which .NET on Linux does not have:
// only the members that VoiceToTextLib calls, handing on to System.Net.NetworkInformation.
using System.Linq;
using System.Net.NetworkInformation;

namespace Windows.Networking.Connectivity
{
    public enum NetworkConnectivityLevel
    {
        None,
        LocalAccess,
        ConstrainedInternetAccess,
        InternetAccess,
    }

    public delegate void NetworkStatusChangedEventHandler(object sender);

    public static class NetworkInformation
    {
        static NetworkInformation()
        {
            NetworkChange.NetworkAddressChanged += (sender, e) => NetworkStatusChanged?.Invoke(sender);
            NetworkChange.NetworkAvailabilityChanged += (sender, e) => NetworkStatusChanged?.Invoke(sender);
        }

        public static event NetworkStatusChangedEventHandler NetworkStatusChanged;

        public static ConnectionProfile GetInternetConnectionProfile()
        {
            return NetworkInterface.GetIsNetworkAvailable() ? new ConnectionProfile() : null;
        }
    }

    public sealed class ConnectionProfile
    {
        public NetworkConnectivityLevel GetNetworkConnectivityLevel()
        {
            bool hasGateway = NetworkInterface.GetAllNetworkInterfaces().Any(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.GetIPProperties().GatewayAddresses.Count > 0);
            // Only InternetAccess or LocalAccess come back here, chosen by whether any up
            // interface has a gateway. Windows can also report None and ConstrainedInternetAccess.
            return hasGateway ? NetworkConnectivityLevel.InternetAccess : NetworkConnectivityLevel.LocalAccess;
        }
    }
}
