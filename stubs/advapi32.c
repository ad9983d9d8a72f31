/*
 * Stand-in for the Windows service control manager's SetServiceStatus (advapi32.dll), which
 * mono-service cannot offer. POSGatewayService reports each state change through it; this
 * library only prints the state's name on standard error and reports success.
 * Build: gcc -shared -fPIC -o libadvapi32.so advapi32.c (Mono finds it on LD_LIBRARY_PATH).
 */
#include <stdio.h>

/* SERVICE_STATUS as Constants/ServiceStatus.cs lays it out: seven ints. */
typedef struct
{
    int dwServiceType;
    int dwCurrentState;
    int dwControlsAccepted;
    int dwWin32ExitCode;
    int dwServiceSpecificExitCode;
    int dwCheckPoint;
    int dwWaitHint;
} SERVICE_STATUS;

/* Names of Constants/ServiceState.cs, indexed by their values. */
static const char *state_names[] =
{
    "UNKNOWN", "SERVICE_STOPPED", "SERVICE_START_PENDING", "SERVICE_STOP_PENDING",
    "SERVICE_RUNNING", "SERVICE_CONTINUE_PENDING", "SERVICE_PAUSE_PENDING", "SERVICE_PAUSED"
};

int SetServiceStatus(void *handle, SERVICE_STATUS *status)
{
    int state = status->dwCurrentState;
    (void)handle;
    fprintf(stderr, "SetServiceStatus: %s\n", state_names[state >= 1 && state <= 7 ? state : 0]);
    fflush(stderr);
    return 1;
}
