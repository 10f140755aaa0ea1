/* Stand-in for kernel32's GlobalMemoryStatus under Mono, where there is no kernel32.dll.
   Built by src/P3API.csproj into libkernel32.so and mapped by P3API.dll.config. Fills the
   Windows MEMORYSTATUS layout from sysinfo, capped at 4 GB as Windows does for it. */
#include <stdint.h>
#include <sys/sysinfo.h>

typedef struct {
	uint32_t dwLength;
	uint32_t dwMemoryLoad;
	uint32_t dwTotalPhys;
	uint32_t dwAvailPhys;
	uint32_t dwTotalPageFile;
	uint32_t dwAvailPageFile;
	uint32_t dwTotalVirtual;
	uint32_t dwAvailVirtual;
} MEMORYSTATUS;

static uint32_t capped(unsigned long long bytes)
{
	return bytes > 0xFFFFFFFFULL ? 0xFFFFFFFFU : (uint32_t)bytes;
}

void GlobalMemoryStatus(MEMORYSTATUS *ms)
{
	struct sysinfo si;
	unsigned long long total, avail;
	if (sysinfo(&si) != 0)
		return;
	total = (unsigned long long)si.totalram * si.mem_unit;
	avail = (unsigned long long)si.freeram * si.mem_unit;
	ms->dwLength = sizeof(MEMORYSTATUS);
	ms->dwMemoryLoad = total > 0 ? (uint32_t)(100 - avail * 100 / total) : 0;
	ms->dwTotalPhys = capped(total);
	ms->dwAvailPhys = capped(avail);
	ms->dwTotalPageFile = capped(total + (unsigned long long)si.totalswap * si.mem_unit);
	ms->dwAvailPageFile = capped(avail + (unsigned long long)si.freeswap * si.mem_unit);
	ms->dwTotalVirtual = 0x7FFE0000U;
	ms->dwAvailVirtual = 0x7FFE0000U;
}
