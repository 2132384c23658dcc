/*
 * Stand-in for the EyeRIS sensor drivers libcysensor (E2) and libcysensor3 (E3, built with
 * -DCYSENSOR3): no sensor is attached to this host. Each sensor plays back the 8-bit binary PGM
 * frames of one folder; EYERIS_SENSORS names the folders, one a sensor, separated by ':'.
 * After connect and start, a thread hands the sensor's frames, in file-name order, to the image
 * callback, then calls the stopped callback. The EEPROM is the file eeprom.bin in that folder.
 */
#include <dirent.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MAX_SENSORS 16
#define FRAME_INTERVAL_US 20000

typedef void (*image_cb)(unsigned char *img, void *obj);
typedef void (*stopped_cb)(void *obj);

typedef struct {
    int index;
    int running;
    pthread_t thread;
    int has_thread;
    image_cb on_image;
    void *image_obj;
    stopped_cb on_stopped;
    void *stopped_obj;
    unsigned char *image;
    int exposure, filter, robust, laser, touch;
    int window[4], min_window[2];
} sensor;

static int sensor_folder(int index, char *out, size_t size)
{
    const char *all = getenv("EYERIS_SENSORS");
    if (all == NULL || index < 0)
        return 0;
    for (int i = 0; *all; i++) {
        const char *end = strchr(all, ':');
        size_t len = end ? (size_t)(end - all) : strlen(all);
        if (i == index && len > 0 && len < size) {
            memcpy(out, all, len);
            out[len] = 0;
            return 1;
        }
        if (!end)
            break;
        all = end + 1;
    }
    return 0;
}

static int is_pgm(const struct dirent *e)
{
    size_t n = strlen(e->d_name);
    return n > 4 && strcmp(e->d_name + n - 4, ".pgm") == 0;
}

/* Reads an 8-bit binary PGM; NULL when the file is not one. */
static unsigned char *read_pgm(const char *path)
{
    FILE *f = fopen(path, "rb");
    int w, h, max;
    unsigned char *data = NULL;
    if (f == NULL)
        return NULL;
    if (fscanf(f, "P5 %d %d %d", &w, &h, &max) == 3 && max < 256 && w > 0 && h > 0) {
        fgetc(f);
        data = malloc((size_t)w * h);
        if (fread(data, 1, (size_t)w * h, f) != (size_t)w * h) {
            free(data);
            data = NULL;
        }
    }
    fclose(f);
    return data;
}

static void *play(void *arg)
{
    sensor *s = arg;
    char folder[1024], path[2048];
    struct dirent **names;
    int n;

    while (s->running && s->on_image == NULL)
        usleep(1000);
    if (!sensor_folder(s->index, folder, sizeof folder))
        return NULL;
    n = scandir(folder, &names, is_pgm, alphasort);
    for (int i = 0; i < n; i++) {
        if (s->running) {
            snprintf(path, sizeof path, "%s/%s", folder, names[i]->d_name);
            unsigned char *frame = read_pgm(path);
            if (frame != NULL) {
                usleep(FRAME_INTERVAL_US);
                free(s->image);
                s->image = frame;
                s->on_image(frame, s->image_obj);
            }
        }
        free(names[i]);
    }
    if (n >= 0)
        free(names);
    if (s->on_stopped != NULL)
        s->on_stopped(s->stopped_obj);
    return NULL;
}

void *createReference(int debug)
{
    sensor *s = calloc(1, sizeof(sensor));
    s->index = -1;
    return s;
}

int getSensorCount(void *r)
{
    char folder[1024];
    int n = 0;
    while (sensor_folder(n, folder, sizeof folder))
        n++;
    return n;
}

int connect(sensor *s, int index)
{
    char folder[1024];
    if (!sensor_folder(index, folder, sizeof folder))
        return 0;
    s->index = index;
    return 1;
}

int isConnected(sensor *s)
{
    char folder[1024];
    return s != NULL && sensor_folder(s->index, folder, sizeof folder);
}

int start(sensor *s)
{
    if (!isConnected(s) || s->has_thread)
        return 0;
    s->running = 1;
    s->has_thread = pthread_create(&s->thread, NULL, play, s) == 0;
    return s->has_thread;
}

int stop(sensor *s)
{
    if (s == NULL)
        return 0;
    s->running = 0;
    if (s->has_thread) {
        if (pthread_equal(s->thread, pthread_self()))
            pthread_detach(s->thread);
        else
            pthread_join(s->thread, NULL);
        s->has_thread = 0;
    }
    return 1;
}

void setCallback(sensor *s, image_cb cb, void *obj)
{
    s->image_obj = obj;
    s->on_image = cb;
}

void setStoppedCallback(sensor *s, stopped_cb cb, void *obj)
{
    s->stopped_obj = obj;
    s->on_stopped = cb;
}

unsigned char *getImage(sensor *s)
{
    return s->image;
}

void setExposure(sensor *s, int exposure) { s->exposure = exposure; }
void switchFilter(sensor *s, int on) { s->filter = on; }
int setRobustMode(sensor *s, int level) { s->robust = level; return 1; }

int setWindow(sensor *s, int x, int y, int width, int height)
{
    if (x < 0 || y < 0 || width <= 0 || height <= 0)
        return 0;
    s->window[0] = x; s->window[1] = y; s->window[2] = width; s->window[3] = height;
    return 1;
}

#ifdef CYSENSOR3
int setMinWindow(sensor *s, int width, int height)
{
    s->min_window[0] = width; s->min_window[1] = height;
    return 1;
}

int setTouchMode(sensor *s, int touch) { s->touch = touch; return 1; }
int setLaser(sensor *s, int on) { s->laser = on; return 1; }
#endif

static int eeprom_path(sensor *s, char *out, size_t size)
{
    char folder[1024];
    if (s == NULL || !sensor_folder(s->index, folder, sizeof folder))
        return 0;
    snprintf(out, size, "%s/eeprom.bin", folder);
    return 1;
}

int saveEEPROM(sensor *s, unsigned char *data, int length)
{
    char path[2048];
    FILE *f;
    if (!eeprom_path(s, path, sizeof path) || (f = fopen(path, "wb")) == NULL)
        return -1;
    size_t n = fwrite(data, 1, (size_t)length, f);
    fclose(f);
    return n == (size_t)length ? length : -1;
}

int loadEEPROM(sensor *s, unsigned char *data, int length)
{
    char path[2048];
    FILE *f;
    if (!eeprom_path(s, path, sizeof path) || (f = fopen(path, "rb")) == NULL)
        return -1;
    memset(data, 0, (size_t)length);
    int n = (int)fread(data, 1, (size_t)length, f);
    fclose(f);
    return n;
}
