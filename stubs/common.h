/* Shared by the stand-ins stubs/winapi and stubs/game: where the stand-in client keeps the
   scratch area that VirtualAllocEx hands out from (below 4 GiB, as in a 32-bit client). */
#define SCRATCH_BASE 0x7F000000UL
#define SCRATCH_SIZE 0x00100000UL
/* File in the client folder where CreateRemoteThread records its calls, one "start param" line each. */
#define THREAD_LOG "remote_threads.log"
