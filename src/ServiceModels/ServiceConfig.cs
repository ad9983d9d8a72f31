/*
 * Typed settings that GetServiceConfig reads from appSettings, where both delays are checked to be
 * at least 1. BusinessService appends /sync and /ping to POSLambdaUrl and sends the token under
 * the configured header name.
 */
namespace POSGatewayService.ServiceModels
{
    public class ServiceConfig
    {
        public string WatchingFolderPath { get; set; }
        public int ScanDelayInMinutes { get; set; }
        public int HealthCheckDelayInSeconds { get; set; }
        public int LocationId { get; set; }
        public string ClientKey { get; set; }
        public string POSLambdaUrl { get; set; }
        public string POSLambdaToken { get; set; }
        public string POSLambdaTokenHeaderKey { get; set; }
    }
}
