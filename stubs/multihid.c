/*
 * Stand-in for multiHIDlib, the virtual multi-touch HID driver, which is a device not on this
 * host. Each report that reaches the driver is written as one line, to the file MULTIHID_LOG
 * names, or to standard output without it.
 */
#include <stdio.h>
#include <stdlib.h>

typedef struct { int reports; } vmulti;

static void report(const char *fmt, int a, int b, int c, int d)
{
    const char *path = getenv("MULTIHID_LOG");
    FILE *f = path != NULL ? fopen(path, "a") : stdout;
    if (f == NULL)
        return;
    fprintf(f, fmt, a, b, c, d);
    if (f != stdout)
        fclose(f);
    else
        fflush(f);
}

void *createRef(void)
{
    return calloc(1, sizeof(vmulti));
}

int isInstalled(void)
{
    return 1;
}

int dispose(vmulti *v)
{
    free(v);
    return 1;
}

void forwardMouse(vmulti *v, int btn, int x, int y, int wheelpos)
{
    report("mouse button=%d x=%d y=%d wheel=%d\n", btn, x, y, wheelpos);
}

void forwardTouch(vmulti *v, int status, int x, int y, int id)
{
    report("touch status=%d x=%d y=%d id=%d\n", status, x, y, id);
}

void forwardStylus(vmulti *v, int status, int x, int y)
{
    report("stylus status=%d x=%d y=%d\n", status, x, y, 0);
}
