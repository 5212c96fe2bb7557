namespace QuareFen.Core.Contracts.Interfaces
{
    /// <summary>
    /// Receives the library's diagnostic messages. Implemented by the host application.
    /// </summary>
    public interface ILogger
    {
        /// <summary>Logs an error message.</summary>
        void LogError(string message);

        /// <summary>Logs an informational message.</summary>
        void LogInfo(string message);
    }
}
