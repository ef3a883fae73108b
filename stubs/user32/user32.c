/*
 * Stand-in for Windows' user32.dll, built as libuser32.dll.so, the name .NET probes on Linux for
 * [DllImport("user32.dll")]. It works on the windows that stand-in programs (stubs/PaymentDesk)
 * publish in the desktop folder named by STANDIN_DESKTOP (default: standin-desktop under TMPDIR
 * or /tmp): one <hwnd>.win file each, holding "pid thread-id visible z-order" and then the title.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int (*enum_proc)(intptr_t hwnd, intptr_t lparam);

struct window { intptr_t hwnd; int pid, thread, visible, z; char title[1024]; };

static const char *desktop(char *buf, size_t size)
{
    const char *dir = getenv("STANDIN_DESKTOP");
    if (dir) return dir;
    const char *tmp = getenv("TMPDIR");
    snprintf(buf, size, "%s/standin-desktop", tmp ? tmp : "/tmp");
    return buf;
}

static int read_window(intptr_t hwnd, struct window *w)
{
    char buf[4096], path[4096];
    snprintf(path, sizeof path, "%s/%ld.win", desktop(buf, sizeof buf), (long)hwnd);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    int ok = fscanf(f, "%d %d %d %d ", &w->pid, &w->thread, &w->visible, &w->z) == 4;
    if (!fgets(w->title, sizeof w->title, f)) w->title[0] = 0;
    w->title[strcspn(w->title, "\n")] = 0;
    fclose(f);
    w->hwnd = hwnd;
    return ok;
}

/* Calls visit(window, arg) for each published window; stops when visit returns 0. */
static void each_window(int (*visit)(struct window *, void *), void *arg)
{
    char buf[4096];
    DIR *dir = opendir(desktop(buf, sizeof buf));
    if (!dir) return;
    struct dirent *e;
    while ((e = readdir(dir))) {
        struct window w;
        char *end;
        long hwnd = strtol(e->d_name, &end, 10);
        if (strcmp(end, ".win") != 0 || !read_window(hwnd, &w)) continue;
        if (!visit(&w, arg)) break;
    }
    closedir(dir);
}

struct of_thread { int thread; enum_proc fn; intptr_t lparam; };

static int call_if_of_thread(struct window *w, void *arg)
{
    struct of_thread *t = arg;
    return w->thread != t->thread || t->fn(w->hwnd, t->lparam);
}

int EnumThreadWindows(int thread, enum_proc fn, intptr_t lparam)
{
    struct of_thread t = { thread, fn, lparam };
    each_window(call_if_of_thread, &t);
    return 1;
}

int IsWindowVisible(int hwnd)
{
    struct window w;
    return read_window(hwnd, &w) && w.visible;
}

/* The title is handed back in UTF-8, as .NET marshals CharSet.Auto strings on Linux. */
int GetWindowText(int hwnd, char *title, int size)
{
    struct window w;
    if (size <= 0 || !read_window(hwnd, &w)) return 0;
    snprintf(title, size, "%s", w.title);
    return (int)strlen(title);
}

/* For GW_HWNDPREV (3): remembers the window just above the given z-order. */
struct above { int z; intptr_t hwnd; int best; };

static int is_above(struct window *w, void *arg)
{
    struct above *a = arg;
    if (w->z < a->z && (!a->hwnd || w->z > a->best)) { a->hwnd = w->hwnd; a->best = w->z; }
    return 1;
}

intptr_t GetWindow(intptr_t hwnd, unsigned cmd)
{
    struct window w;
    if (cmd != 3 || !read_window(hwnd, &w)) return 0;
    struct above a = { w.z, 0, 0 };
    each_window(is_above, &a);
    return a.hwnd;
}
