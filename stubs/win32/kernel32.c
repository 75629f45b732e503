/*
 * Stand-in for the one kernel32.dll call the program makes beside DPAPI: LocalFree, which releases
 * buffers returned by the crypt32.dll stand-in and those the runtime allocated with
 * Marshal.AllocHGlobal (malloc on these machines). NOT the Windows kernel32.
 *
 * Built by the test project as `kernel32.dll` (a shared object) next to the tests.
 */
#include <stdlib.h>

void *LocalFree(void *h) {
    free(h);
    return NULL;
}
