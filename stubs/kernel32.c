/* Stand-in for Windows' kernel32.dll SetThreadExecutionState, which Mono lacks.
   Loaded with LD_PRELOAD; it keeps the state it is given, prints it to stderr so a run
   shows the display kept awake and given back, and returns the previous one. */
#include <stdio.h>

static unsigned int state = 0x80000000u;

unsigned int SetThreadExecutionState(unsigned int next)
{
    unsigned int previous = state;
    state = next;
    fprintf(stderr, "SetThreadExecutionState 0x%08x (era 0x%08x)\n", next, previous);
    return previous;
}
