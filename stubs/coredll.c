/* Stand-in for the Windows CE device's kernel: the Coredll functions that src/Form1.cs
 * P/Invokes and the KData page it reads at 0x5800. Built as libCoredll.so, which Mono loads
 * in Coredll's place; every answer comes from this Linux machine's real state. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>
#include <sys/mman.h>
#include <sys/resource.h>
#include <sys/syscall.h>

#define KDATA 0x5800
#define FILETIME_UNIX_EPOCH 116444736000000000LL /* 1970-01-01 in 100-ns units since 1601 */

typedef struct {
	uint16_t wProcessorArchitecture, wReserved;
	uint32_t dwPageSize;
	int32_t lpMinimumApplicationAddress, lpMaximumApplicationAddress;
	uint32_t dwActiveProcessorMask, dwNumberOfProcessors, dwProcessorType, dwAllocationGranularity;
	uint16_t wProcessorLevel, wProcessorRevision;
} SYSTEM_INFO;

static int32_t *kdata;

__attribute__((constructor)) static void map_kdata(void)
{
	void *p = mmap((void *)0x5000, 4096, PROT_READ | PROT_WRITE,
		MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
	if (p != (void *)0x5000)
		perror("coredll: cannot map the KData page at 0x5800");
	else
		kdata = (int32_t *)KDATA;
}

/* The thread and process IDs sit 8 and 12 bytes past the KData base. */
static void set_kdata(void)
{
	if (kdata) {
		kdata[2] = syscall(SYS_gettid);
		kdata[3] = getpid();
	}
}

static int64_t ticks(struct timeval tv)
{
	return tv.tv_sec * 10000000LL + tv.tv_usec * 10LL;
}

int GetThreadTimes(void *thread, int64_t *creation, int64_t *exit, int64_t *kernel, int64_t *user)
{
	char buf[1024], *s;
	struct timespec now, boot;
	struct rusage ru;
	FILE *f = fopen("/proc/thread-self/stat", "r");
	size_t n = f ? fread(buf, 1, sizeof buf - 1, f) : 0;
	int field;
	double age;

	set_kdata();
	if (f)
		fclose(f);
	buf[n] = 0;
	s = strrchr(buf, ')'); /* starttime is field 22, the 20th after the command's name */
	for (field = 2; s && field < 22; field++)
		s = strchr(s + 1, ' ');
	clock_gettime(CLOCK_REALTIME, &now);
	clock_gettime(CLOCK_BOOTTIME, &boot);
	age = boot.tv_sec + boot.tv_nsec / 1e9 - (s ? strtod(s, NULL) : 0) / sysconf(_SC_CLK_TCK);
	*creation = FILETIME_UNIX_EPOCH + (int64_t)((now.tv_sec + now.tv_nsec / 1e9 - age) * 1e7);
	*exit = 0;
	getrusage(RUSAGE_THREAD, &ru);
	*kernel = ticks(ru.ru_stime);
	*user = ticks(ru.ru_utime);
	return 1;
}

void GetSystemInfo(SYSTEM_INFO *info)
{
	set_kdata();
	memset(info, 0, sizeof *info);
#if defined(__x86_64__)
	info->wProcessorArchitecture = 9;
#elif defined(__aarch64__)
	info->wProcessorArchitecture = 12;
#elif defined(__i386__)
	info->wProcessorArchitecture = 0;
#elif defined(__arm__)
	info->wProcessorArchitecture = 5;
#else
	info->wProcessorArchitecture = 0xFFFF;
#endif
	info->dwPageSize = sysconf(_SC_PAGESIZE);
	info->dwNumberOfProcessors = sysconf(_SC_NPROCESSORS_ONLN);
}

/* CE's 0..7 scale, 0 highest and 3 normal, from the thread's nice value */
int GetThreadPriority(void *thread)
{
	int prio = 3 + getpriority(PRIO_PROCESS, syscall(SYS_gettid)) / 5;

	set_kdata();
	return prio < 0 ? 0 : prio > 7 ? 7 : prio;
}
