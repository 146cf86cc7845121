/* Stand-in for the Windows Task Scheduler, as the secure containers' ScheduledTaskWrapper (009) reaches it under Mono on
   Linux: Mono creates a COM class through ole32's CoCreateInstance, and there is no ole32 nor Task Scheduler here.
   It holds one registered task, \bridafen, whose action the installer sets on Windows: telbeTix.exe, which it runs
   (under mono) from the folder this library is in. Only the members the wrapper calls are there, each in its interface's
   slot after IUnknown and IDispatch, as Mono calls them; every object is static.
   Build: gcc -shared -fPIC -o libole32.so ole32.c, beside telbeTix.exe, with that folder on LD_LIBRARY_PATH when
   the program starts, as Mono keeps a failed load of ole32. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <limits.h>
#include <spawn.h>
#include <stdlib.h>
#include <stdio.h>
#include <string.h>
#include <sys/wait.h>

typedef int HRESULT;
typedef struct { unsigned short vt, reserved1, reserved2, reserved3; void *value, *record; } VARIANT;
typedef struct { void **vtbl; } Object;

#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_FAIL ((HRESULT)0x80004005)
#define NOT_FOUND ((HRESULT)0x80070002) /* HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND) */
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

extern char **environ;
static Object service, folder, task;

/* A BSTR (UTF-16) equal to an ASCII name. */
static int Is(const unsigned short *bstr, const char *name)
{
    for (; *name; bstr++, name++)
        if (!bstr || *bstr != (unsigned char)*name) return 0;
    return *bstr == 0;
}

static HRESULT QueryInterface(Object *self, const void *iid, void **object) { *object = self; return 0; }
static unsigned int AddRef(Object *self) { return 1; }
static unsigned int Release(Object *self) { return 1; }
static HRESULT NotImplemented(Object *self) { return E_NOTIMPL; }

/* ITaskService */
static HRESULT GetFolder(Object *self, unsigned short *path, Object **result)
{
    *result = Is(path, "\\") ? &folder : 0;
    return *result ? 0 : NOT_FOUND;
}
static HRESULT Connect(Object *self, VARIANT serverName, VARIANT user, VARIANT domain, VARIANT password) { return 0; }

/* ITaskFolder */
static HRESULT GetTask(Object *self, unsigned short *path, Object **result)
{
    *result = Is(path, "bridafen") ? &task : 0;
    return *result ? 0 : NOT_FOUND;
}

/* IRegisteredTask: runs the task's action to its end; there is no running instance to return. */
static HRESULT Run(Object *self, VARIANT parameters, Object **running)
{
    Dl_info library;
    char libraryPath[PATH_MAX], program[PATH_MAX + 16];
    pid_t pid;
    *running = 0;
    if (!dladdr((void *)Run, &library) || !realpath(library.dli_fname, libraryPath)) return E_FAIL;
    snprintf(program, sizeof program, "%s/telbeTix.exe", dirname(libraryPath));
    char *arguments[] = { "mono", program, 0 };
    if (posix_spawnp(&pid, "mono", 0, 0, arguments, environ) != 0) return E_FAIL;
    waitpid(pid, 0, 0);
    return 0;
}

static void *serviceVtbl[] = { QueryInterface, AddRef, Release, NotImplemented, NotImplemented, NotImplemented, NotImplemented, GetFolder, Connect };
static void *folderVtbl[] = { QueryInterface, AddRef, Release, NotImplemented, NotImplemented, NotImplemented, NotImplemented, GetTask };
static void *taskVtbl[] = { QueryInterface, AddRef, Release, NotImplemented, NotImplemented, NotImplemented, NotImplemented, Run };
static Object service = { serviceVtbl }, folder = { folderVtbl }, task = { taskVtbl };

/* The Task Scheduler class (0F87369F-A4E5-4CFC-BD3E-73E6154572DD) is the only one there is. */
static const unsigned char TaskScheduler[16] = { 0x9F, 0x36, 0x87, 0x0F, 0xE5, 0xA4, 0xFC, 0x4C, 0xBD, 0x3E, 0x73, 0xE6, 0x15, 0x45, 0x72, 0xDD };
HRESULT CoCreateInstance(const void *clsid, void *outer, unsigned int context, const void *iid, void **object)
{
    *object = memcmp(clsid, TaskScheduler, 16) == 0 ? &service : 0;
    return *object ? 0 : REGDB_E_CLASSNOTREG;
}
