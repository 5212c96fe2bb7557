namespace QuareFen.Core.Contracts.Interfaces
{
    /// <summary>
    /// Level of network connectivity reported by <see cref="INetworkMonitor"/>.
    /// </summary>
    public enum NetworkConnectivityLevel
    {
        /// <summary>No network connection.</summary>
        None,

        /// <summary>Connected to a local network without internet access.</summary>
        ConnectedToNetwork,

        /// <summary>Connected with internet access.</summary>
        InternetReachable,
    }
}
