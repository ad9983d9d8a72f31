/*
 * JSON body that SendHealthCheckPeriodically posts to /ping. Location holds LocationId as text,
 * and PingTime holds UTC time.
 */
using System;

namespace POSGatewayService.ServiceLogic.Dto
{
    public class HealthCheckDto
    {
        public string ClientId { get; set; }
        public string Type { get; set; }
        public string Location { get; set; }
        public string ApiKey { get; set; }
        public DateTime PingTime { get; set; }
    }
}
