/*
 * Part of the stand-ins (stubs/win32, stubs/XFSrvLib): the print spool that printers and faxes
 * write to, $XF_SPOOL_DIR, else xf-spool in the temp folder ($TMPDIR, else /tmp), as the COM
 * engine stand-in has it.
 */
#ifndef XF_SPOOL_H
#define XF_SPOOL_H

#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

/* Makes the spool's sub-folder (a printer's name, or "fax") into folder; 0, or an errno. */
static int spool_folder(const char *name, char *folder, size_t size)
{
    const char *spool = getenv("XF_SPOOL_DIR"), *temp = getenv("TMPDIR");
    char root[PATH_MAX];
    if (spool)
        snprintf(root, sizeof root, "%s", spool);
    else
        snprintf(root, sizeof root, "%s/xf-spool", temp ? temp : "/tmp");
    snprintf(folder, size, "%s/%s", root, name);
    if ((mkdir(root, 0777) && errno != EEXIST) || (mkdir(folder, 0777) && errno != EEXIST))
        return errno;
    return 0;
}

/* The path of the next print job in a printer's folder: <n>.prn, n counting from 1. */
static void spool_next_job(const char *folder, char *path, size_t size)
{
    int count = 0;
    DIR *dir = opendir(folder);
    struct dirent *entry;
    while (dir && (entry = readdir(dir))) {
        size_t len = strlen(entry->d_name);
        count += len > 4 && strcmp(entry->d_name + len - 4, ".prn") == 0;
    }
    if (dir)
        closedir(dir);
    snprintf(path, size, "%s/%d.prn", folder, count + 1);
}

#endif
