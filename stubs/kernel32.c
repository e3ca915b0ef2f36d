/*
 * Stand-in for the one Windows kernel32 function the host calls off Windows:
 * SetThreadExecutionState (SleepPreventionService). Linux has no such power API, so this
 * library only prints each requested state and reports success. The host's build compiles it
 * with gcc into its output folder as kernel32.dll.so, where .NET finds [DllImport("kernel32.dll")].
 */
#include <stdio.h>

unsigned int SetThreadExecutionState(unsigned int flags)
{
    static unsigned int previous = 0x80000000u;
    unsigned int result = previous;
    printf("SetThreadExecutionState(0x%08X)\n", flags);
    fflush(stdout);
    previous = flags;
    return result;
}
