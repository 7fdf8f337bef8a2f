/* Stand-in for Windows kernel32.dll: only GetSystemTimeAsFileTime, the one Kernel32 import that
   Document.Signer.API calls (CSPManager's self-signed certificate). */
#include <stdint.h>
#include <time.h>

typedef struct { uint32_t lo, hi; } FILETIME;

/* 100-nanosecond intervals since 1601-01-01 UTC. */
void GetSystemTimeAsFileTime(FILETIME *ft)
{
	struct timespec ts; clock_gettime(CLOCK_REALTIME, &ts);
	uint64_t t = (uint64_t)ts.tv_sec * 10000000ULL + ts.tv_nsec / 100 + 116444736000000000ULL;
	ft->lo = (uint32_t)t; ft->hi = (uint32_t)(t >> 32);
}
