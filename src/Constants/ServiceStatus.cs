/*
 * Mirrors the Win32 SERVICE_STATUS layout field by field, so the order of these fields must stay
 * as it is for SetServiceStatus.
 */
namespace POSGatewayService.Constants
{
    public struct ServiceStatus
    {
        public int dwServiceType;
        public ServiceState dwCurrentState;
        public int dwControlsAccepted;
        public int dwWin32ExitCode;
        public int dwServiceSpecificExitCode;
        public int dwCheckPoint;
        public int dwWaitHint;
    }
}
