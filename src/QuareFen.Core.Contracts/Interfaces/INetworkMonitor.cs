namespace QuareFen.Core.Contracts.Interfaces
{
    /// <summary>
    /// Reports the device's network connectivity. Implemented by the host application.
    /// </summary>
    public interface INetworkMonitor
    {
        /// <summary>Gets the current connectivity level.</summary>
        NetworkConnectivityLevel ConnectivityLevel { get; }

        /// <summary>Raised when the connectivity level changes.</summary>
        event EventHandler<EventArgs> NetworkStatusChanged;
    }
}
