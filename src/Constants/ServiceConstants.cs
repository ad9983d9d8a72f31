/*
 * Holds the appSettings key names that GetServiceConfig reads. It also holds the Temp folder name,
 * the *.xml filter used for both scanning and watching, and the event source name that the
 * installer puts on the service command line.
 */
namespace POSGatewayService.Constants
{
	public class ServiceConstants
	{
        public const string WatchingFolderPath = "WatchingFolderPath";
        public const string LocationId = "LocationId";
        public const string ClientKey = "ClientKey";
        public const string POSLambdaUrl = "POSLambdaUrl";
        public const string POSLambdaToken = "POSLambdaToken";
        public const string POSLambdaTokenHeaderKey = "POSLambdaTokenHeaderKey";
        /// <summary>
        /// The constant's name ends in Key, but the appSettings key it holds does not.
        /// </summary>
        public const string ScanDelayInMinutesKey = "ScanDelayInMinutes";
        public const string HealthCheckDelayInSeconds = "HealthCheckDelayInSeconds";
        public const string TempFolderName = "Temp";
        public const string XML_Pattern = "*.xml";
        public const string SeviceName = "Ixvabex POS Gateway Service";
    }
}
