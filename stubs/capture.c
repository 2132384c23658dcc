/*
 * Stand-in for libcapture, the V4L2 frame capture library: no camera is attached to this host.
 * The camera path is a file of raw YUY2 frames (2 bytes a pixel); read_frame gives the next
 * frame, from the start again at the file's end. A device is a small handle, -1 when it can't open.
 */
#include <stdio.h>
#include <stdlib.h>

#define MAX_DEVICES 16

typedef struct {
    FILE *file;
    unsigned char *frame;
    long size;
} device;

static device devices[MAX_DEVICES];

static device *get(long h)
{
    return (h >= 1 && h <= MAX_DEVICES && devices[h - 1].file != NULL) ? &devices[h - 1] : NULL;
}

long open_device(const char *name)
{
    for (long i = 0; i < MAX_DEVICES; i++) {
        if (devices[i].file == NULL) {
            devices[i].file = fopen(name, "rb");
            return devices[i].file != NULL ? i + 1 : -1;
        }
    }
    return -1;
}

int init_device(long h, int width, int height)
{
    device *d = get(h);
    if (d == NULL || width <= 0 || height <= 0)
        return -1;
    d->size = (long)width * height * 2;
    d->frame = realloc(d->frame, (size_t)d->size);
    return 0;
}

int start_capturing(long h)
{
    return get(h) != NULL ? 0 : -1;
}

unsigned char *read_frame(long h)
{
    device *d = get(h);
    if (d == NULL || d->frame == NULL)
        return NULL;
    if (fread(d->frame, 1, (size_t)d->size, d->file) != (size_t)d->size) {
        rewind(d->file);
        if (fread(d->frame, 1, (size_t)d->size, d->file) != (size_t)d->size)
            return NULL;
    }
    return d->frame;
}

int stop_capturing(long h)
{
    return get(h) != NULL ? 0 : -1;
}

int uninit_device(long h)
{
    device *d = get(h);
    if (d == NULL)
        return -1;
    free(d->frame);
    d->frame = NULL;
    return 0;
}

long close_device(long h)
{
    device *d = get(h);
    if (d == NULL)
        return -1;
    fclose(d->file);
    d->file = NULL;
    return 0;
}
