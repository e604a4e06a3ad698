using Windows.Networking.Connectivity;

namespace PelvaDex.App.Services;

/// <summary>
/// Network availability, used to show a "you're offline" state instead of a
/// spinner that never resolves.
/// </summary>
public static class Connectivity
{
    public static event Action<bool>? Changed;

    static Connectivity()
    {
        NetworkInformation.NetworkStatusChanged += _ => Changed?.Invoke(IsOnline);
    }

    public static bool IsOnline
    {
        get
        {
            try
            {
                // A null profile means no internet connection and yields false.
                ConnectionProfile? profile = NetworkInformation.GetInternetConnectionProfile();
                return profile?.GetNetworkConnectivityLevel()
                       == NetworkConnectivityLevel.InternetAccess;
            }
            catch
            {
                // If the query throws, connectivity is reported as online.
                return true; // unknown - assume online rather than blocking the UI
            }
        }
    }
}
