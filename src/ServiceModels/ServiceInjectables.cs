/*
 * Carries the POSLogger that BusinessService writes its entries through.
 */
using POSGatewayService.ServiceLogic;

namespace POSGatewayService.ServiceModels
{
    public class ServiceInjectables
    {
        public POSLogger Logger { get; set; }
    }
}
