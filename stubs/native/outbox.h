/* Shared by the native stand-ins: where a delivered message goes. Each message is appended as one
   line to the file that STUB_OUTBOX names, or printed to standard output where it is unset. */
#include <stdio.h>
#include <stdlib.h>

static FILE *outbox_open(void)
{
    const char *path = getenv("STUB_OUTBOX");
    return path && *path ? fopen(path, "a") : stdout;
}

static void outbox_close(FILE *outbox)
{
    if (outbox == stdout)
        fflush(stdout);
    else
        fclose(outbox);
}
