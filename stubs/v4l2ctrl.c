/*
 * Stand-in for libv4l2ctrl, the V4L2 camera control library: no camera is attached to this
 * host. Enumerate lists the cameras that V4L2_CAMERAS names, as "name;path::name;path".
 * Each camera keeps its controls' values, within a fixed range, in memory.
 */
#include <stdlib.h>
#include <string.h>

#define MAX_CAMERAS 16

enum { VALUE, MINIMUM, MAXIMUM, DEFAULT };

static const struct { int id, min, max, def; } controls[] = {
    { 9963776, 0, 255, 128 },    /* brightness */
    { 9963777, 0, 255, 32 },     /* contrast */
    { 9963778, 0, 255, 64 },     /* saturation */
    { 9963788, 0, 1, 1 },        /* white balance auto */
    { 9963792, 100, 500, 100 },  /* gamma */
    { 9963802, 2800, 6500, 4600 }, /* white balance temperature */
    { 9963803, 0, 255, 128 },    /* sharpness */
    { 9963804, 0, 2, 1 },        /* backlight compensation */
    { 10094849, 0, 3, 3 },       /* exposure auto */
    { 10094850, 3, 2047, 250 },  /* exposure absolute */
};
#define NCONTROLS (int)(sizeof controls / sizeof controls[0])

static int values[MAX_CAMERAS][NCONTROLS];
static int value_set[MAX_CAMERAS][NCONTROLS];

void Enumerate(char *out)
{
    const char *cameras = getenv("V4L2_CAMERAS");
    out[0] = 0;
    if (cameras != NULL) {
        strncpy(out, cameras, 3999);
        out[3999] = 0;
    }
}

static int control(int camId, int valId)
{
    if (camId < 0 || camId >= MAX_CAMERAS)
        return -1;
    for (int i = 0; i < NCONTROLS; i++)
        if (controls[i].id == valId)
            return i;
    return -1;
}

int SetPropertyValue(int camId, int valId, int val)
{
    int c = control(camId, valId);
    if (c < 0 || val < controls[c].min || val > controls[c].max)
        return -1;
    values[camId][c] = val;
    value_set[camId][c] = 1;
    return 0;
}

int GetPropertyValue(int camId, int valId, int typeId)
{
    int c = control(camId, valId);
    if (c < 0)
        return -1;
    switch (typeId) {
    case MINIMUM: return controls[c].min;
    case MAXIMUM: return controls[c].max;
    case DEFAULT: return controls[c].def;
    default: return value_set[camId][c] ? values[camId][c] : controls[c].def;
    }
}
