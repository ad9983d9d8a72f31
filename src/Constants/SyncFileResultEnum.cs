namespace POSGatewayService.Constants
{
    /// <summary>
    /// Outcome of one sync. Only BadConnectionError stops a batch pass.
    /// </summary>
    public enum SyncFileResultEnum
    {
        /// <summary>
        /// File is synced successfully
        /// </summary>
        Successul,
        /// <summary>
        /// Client can't connect to the server
        /// </summary>
        BadConnectionError,
        /// <summary>
        /// Another error
        /// </summary>
        AnotherError
    }
}
