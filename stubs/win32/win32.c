/*
 * STAND-IN for the Windows functions that the project imports from kernel32.dll and winspool.drv,
 * which do not exist under Mono on Linux. Each assembly that imports them maps those DLL names to
 * this library (libwin32.so) in its NAME.dll.config / NAME.exe.config. The functions do the same
 * work on Linux: a monotonic counter, thread and process ids, the executable's path,
 * LoadLibraryEx through dlopen, semaphores that Mono can wait on, and a printer that writes each
 * print job's bytes to a file in the print spool ($XF_SPOOL_DIR, else xf-spool in the temp folder),
 * as the engine stand-ins do.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>
#include "../spool.h"

static __thread int last_error;

int GetLastError(void) { return last_error; }

int QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000;
    return 1;
}

int QueryPerformanceCounter(int64_t *count)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *count = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
    return 1;
}

int GetCurrentThreadId(void) { return (int)syscall(SYS_gettid); }

int GetCurrentProcessId(void) { return (int)getpid(); }

/* Converts between UTF-8 and UTF-16LE; returns the output's length in bytes, or -1. */
static int convert(const char *to, const char *from, const void *in, size_t in_len, void *out, size_t out_len)
{
    iconv_t cd = iconv_open(to, from);
    char *src = (char *)in, *dst = out;
    size_t left = out_len;
    if (cd == (iconv_t)-1)
        return -1;
    size_t done = iconv(cd, &src, &in_len, &dst, &left);
    iconv_close(cd);
    return done == (size_t)-1 ? -1 : (int)(out_len - left);
}

/*
 * The path of the running program. Under Mono the process is mono itself, so the managed program
 * it runs (the first .exe argument) stands for the executable.
 */
int GetModuleFileName(void *module, uint16_t *buffer, int length)
{
    char cmdline[4096], path[PATH_MAX] = "";
    FILE *f = fopen("/proc/self/cmdline", "rb");
    size_t n = f ? fread(cmdline, 1, sizeof cmdline - 1, f) : 0;
    if (f)
        fclose(f);
    cmdline[n] = 0;
    for (char *arg = cmdline; arg < cmdline + n; arg += strlen(arg) + 1) {
        size_t len = strlen(arg);
        if (len > 4 && strcmp(arg + len - 4, ".exe") == 0 && realpath(arg, path))
            break;
        path[0] = 0;
    }
    if (!path[0] && readlink("/proc/self/exe", path, sizeof path - 1) < 0)
        return 0;
    int bytes = convert("UTF-16LE", "UTF-8", path, strlen(path), buffer, (size_t)(length - 1) * 2);
    if (bytes < 0)
        return 0;
    buffer[bytes / 2] = 0;
    return bytes / 2;
}

/* Loads a library by a UTF-16 path, '\' read as '/', so that later DllImports find it by name. */
void *LoadLibraryExW(const uint16_t *file, void *reserved, int flags)
{
    char path[PATH_MAX];
    size_t len = 0;
    while (file[len])
        len++;
    int bytes = convert("UTF-8", "UTF-16LE", file, len * 2, path, sizeof path - 1);
    if (bytes < 0)
        return NULL;
    path[bytes] = 0;
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    void *lib = dlopen(path, RTLD_NOW | RTLD_GLOBAL);
    if (!lib)
        last_error = 126; /* ERROR_MOD_NOT_FOUND */
    return lib;
}

/*
 * Semaphores. Mono crashes waiting on a handle that it did not make, so a semaphore is Mono's own
 * System.Threading.Semaphore, made and released through Mono's embedding API, which the mono
 * executable exports to the libraries it loads.
 */
extern void *mono_domain_get(void);
extern void *mono_assembly_load_with_partial_name(const char *name, int *status);
extern void *mono_assembly_get_image(void *assembly);
extern void *mono_class_from_name(void *image, const char *name_space, const char *name);
extern void *mono_class_get_parent(void *klass);
extern void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
extern void *mono_object_new(void *domain, void *klass);
extern void *mono_object_unbox(void *obj);
extern void *mono_string_new(void *domain, const char *text);
extern void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
extern uint32_t mono_gchandle_new(void *obj, int pinned);

static void *semaphore_class(void)
{
    void *system = mono_assembly_load_with_partial_name("System", NULL);
    return system ? mono_class_from_name(mono_assembly_get_image(system), "System.Threading", "Semaphore") : NULL;
}

void *CreateSemaphore(void *attributes, int initial, int maximum, const char *name)
{
    void *klass = semaphore_class(), *exc = NULL;
    if (!klass)
        return NULL;
    void *domain = mono_domain_get(), *semaphore = mono_object_new(domain, klass);
    void *args[] = { &initial, &maximum, name ? mono_string_new(domain, name) : NULL };
    mono_runtime_invoke(mono_class_get_method_from_name(klass, ".ctor", name ? 3 : 2), semaphore, args, &exc);
    if (exc)
        return NULL;
    mono_gchandle_new(semaphore, 0);
    void *handle = mono_runtime_invoke(mono_class_get_method_from_name(mono_class_get_parent(klass), "get_Handle", 0), semaphore, NULL, &exc);
    return exc ? NULL : *(void **)mono_object_unbox(handle);
}

int ReleaseSemaphore(void *handle, int count, intptr_t *previous)
{
    void *klass = semaphore_class(), *exc = NULL;
    int before = 0;
    void *args[] = { &handle, &count, &before };
    void *released = klass ? mono_runtime_invoke(mono_class_get_method_from_name(klass, "ReleaseSemaphore_internal", 3), NULL, args, &exc) : NULL;
    if (!released || exc || !*(uint8_t *)mono_object_unbox(released)) {
        errno = 298; /* ERROR_TOO_MANY_POSTS */
        return 0;
    }
    if (previous)
        *previous = before;
    return 1;
}

/* A printer is a folder of the spool; each document printed to it is the file <n>.prn there. */
typedef struct {
    char folder[PATH_MAX * 2];
    FILE *document;
} printer;

typedef struct {
    const char *name, *output_file, *data_type;
} docinfo;

static int fail(int error)
{
    last_error = error;
    return 0;
}

int OpenPrinterA(const char *name, printer **handle, long defaults)
{
    if (!name || !*name || strchr(name, '/'))
        return fail(1801); /* ERROR_INVALID_PRINTER_NAME */
    printer *p = calloc(1, sizeof *p);
    int error = spool_folder(name, p->folder, sizeof p->folder);
    if (error) {
        free(p);
        return fail(error);
    }
    *handle = p;
    return 1;
}

int StartDocPrinterA(printer *p, int level, const docinfo *info)
{
    char path[sizeof p->folder + 16];
    spool_next_job(p->folder, path, sizeof path);
    p->document = fopen(path, "wb");
    return p->document ? 1 : fail(errno);
}

int StartPagePrinter(printer *p) { return p->document ? 1 : fail(6); }

int WritePrinter(printer *p, const void *bytes, int count, int *written)
{
    *written = p->document ? (int)fwrite(bytes, 1, (size_t)count, p->document) : 0;
    return *written == count ? 1 : fail(p->document ? EIO : 6);
}

int EndPagePrinter(printer *p) { return 1; }

int EndDocPrinter(printer *p)
{
    int closed = p->document && fclose(p->document) == 0;
    p->document = NULL;
    return closed ? 1 : fail(EIO);
}

int ClosePrinter(printer *p)
{
    if (p->document)
        fclose(p->document);
    free(p);
    return 1;
}
