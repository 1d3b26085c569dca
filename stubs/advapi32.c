/*
 * Stand-in for the Windows service control call that QuareVik makes (advapi32.dll
 * SetServiceStatus). mono-service has no service control manager, so this only reports the
 * state it is given and succeeds. Built as libadvapi32.so beside QuareVik.exe, where Mono finds
 * it for "advapi32.dll".
 */
#include <stdio.h>

/* Field order of the Win32 SERVICE_STATUS, as QuareVik.ServiceStatus declares it. */
typedef struct {
    int service_type;
    int current_state;
    int controls_accepted;
    int win32_exit_code;
    int service_specific_exit_code;
    int check_point;
    int wait_hint;
} service_status;

static const char *state_name(int state)
{
    static const char *names[] = { "?", "STOPPED", "START_PENDING", "STOP_PENDING", "RUNNING",
                                   "CONTINUE_PENDING", "PAUSE_PENDING", "PAUSED" };
    return state >= 1 && state <= 7 ? names[state] : names[0];
}

int SetServiceStatus(void *handle, service_status *status)
{
    (void)handle;
    printf("SetServiceStatus: %s\n", state_name(status->current_state));
    fflush(stdout);
    return 1;
}
