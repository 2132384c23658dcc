/*
 * Stand-in for VisualTouch, the maker's native image library, which can't be had here.
 * Transform: maps a point from the source grid cell that holds it onto the matching destination
 * cell (bilinear, exact at the grid points; border cells extend to points outside).
 * Halo: compares check points spread over the image with a reference frame and groups the
 * neighbouring ones that changed.
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    double *src, *dst;
    int n, h, v;
    double result[2];
    double *quads;
} transform;

/* ---- transform ---- */

static double *copy(const double *p, int count)
{
    double *c = malloc(sizeof(double) * (count > 0 ? count : 1));
    memcpy(c, p, sizeof(double) * count);
    return c;
}

static void set_grid(transform *t, const double *src, const double *dst, int length, int hpoints)
{
    free(t->src);
    free(t->dst);
    t->n = length / 2;
    t->h = hpoints > 0 ? hpoints : 1;
    t->v = t->n / t->h;
    t->src = copy(src, length);
    t->dst = copy(dst, length);
}

static void bilinear(const double *g, int h, int i, int j, double u, double v, double *out)
{
    for (int k = 0; k < 2; k++) {
        double a = g[2 * (j * h + i) + k], b = g[2 * (j * h + i + 1) + k];
        double c = g[2 * ((j + 1) * h + i) + k], d = g[2 * ((j + 1) * h + i + 1) + k];
        out[k] = (1 - v) * ((1 - u) * a + u * b) + v * ((1 - u) * c + u * d);
    }
}

/* (u, v) of a point in cell (i, j) of a grid, by Newton's method on the bilinear map. */
static void inverse(const double *g, int h, int i, int j, double x, double y, double *u, double *v)
{
    *u = 0.5;
    *v = 0.5;
    for (int it = 0; it < 30; it++) {
        double p[2], pu[2], pv[2], e = 1e-6;
        bilinear(g, h, i, j, *u, *v, p);
        bilinear(g, h, i, j, *u + e, *v, pu);
        bilinear(g, h, i, j, *u, *v + e, pv);
        double a = (pu[0] - p[0]) / e, b = (pv[0] - p[0]) / e;
        double c = (pu[1] - p[1]) / e, d = (pv[1] - p[1]) / e;
        double det = a * d - b * c, rx = x - p[0], ry = y - p[1];
        if (fabs(det) < 1e-12)
            break;
        *u += (d * rx - b * ry) / det;
        *v += (a * ry - c * rx) / det;
    }
}

static void map_point(transform *t, double x, double y, double *out)
{
    double best = 1e300, bu = 0, bv = 0;
    int bi = 0, bj = 0;
    if (t->h < 2 || t->v < 2) {
        out[0] = x;
        out[1] = y;
        return;
    }
    for (int j = 0; j < t->v - 1; j++) {
        for (int i = 0; i < t->h - 1; i++) {
            double u, v;
            inverse(t->src, t->h, i, j, x, y, &u, &v);
            double outside = fmax(fmax(-u, u - 1), fmax(-v, v - 1));
            if (outside < best) {
                best = outside;
                bi = i; bj = j; bu = u; bv = v;
            }
        }
    }
    bilinear(t->dst, t->h, bi, bj, bu, bv, out);
}

void *CreateTransformReference(void)
{
    return calloc(1, sizeof(transform));
}

void *SetTestTransform(transform *t, double *src, double *dst, int length, int hpoints)
{
    set_grid(t, src, dst, length, hpoints);
    return t;
}

double *TestFilter(transform *t, double x, double y)
{
    map_point(t, x, y, t->result);
    return t->result;
}

static double *cells(transform *t, const double *g, int *count)
{
    int n = t->h > 1 && t->v > 1 ? (t->h - 1) * (t->v - 1) : 0;
    free(t->quads);
    t->quads = malloc(sizeof(double) * 8 * (n > 0 ? n : 1));
    for (int j = 0, q = 0; j < t->v - 1; j++) {
        for (int i = 0; i < t->h - 1; i++, q++) {
            int corners[4] = { j * t->h + i, j * t->h + i + 1, (j + 1) * t->h + i + 1, (j + 1) * t->h + i };
            for (int k = 0; k < 4; k++) {
                t->quads[q * 8 + k * 2] = g[2 * corners[k]];
                t->quads[q * 8 + k * 2 + 1] = g[2 * corners[k] + 1];
            }
        }
    }
    *count = n;
    return t->quads;
}

double *GetSourceTestGrid(transform *t, int *count)
{
    return cells(t, t->src, count);
}

double *GetDestinationTestGrid(transform *t, int *count)
{
    return cells(t, t->dst, count);
}

double *GetHitAreaTestGrid(transform *t, int *count)
{
    double half = t->h > 1 ? (t->dst[2 * (t->h - 1)] - t->dst[0]) / (t->h - 1) / 4 : 0;
    free(t->quads);
    t->quads = malloc(sizeof(double) * 8 * (t->n > 0 ? t->n : 1));
    for (int p = 0; p < t->n; p++) {
        double x = t->dst[2 * p], y = t->dst[2 * p + 1];
        double quad[8] = { x - half, y - half, x + half, y - half, x + half, y + half, x - half, y + half };
        memcpy(t->quads + p * 8, quad, sizeof quad);
    }
    *count = t->n;
    return t->quads;
}

/* ---- halo ---- */

enum { WAITING = 0, HALO = 1, MINOR = 2, OK = 3, RESET_PENDING = 4 };

typedef struct {
    int width, height, threshold, nh, nv, change_frames;
    int *px, *py;          /* check points in the image */
    double *sx, *sy;       /* and on the screen */
    int *masked;
    unsigned char *reference;
    int has_reference, due, disturbed, result;
    double ***groups;
    int group_count;
} halo;

void *HaloDetection_Init(int width, int height, int threshold, int nh, int nv, int changeFrames)
{
    halo *d = calloc(1, sizeof(halo));
    int n = nh * nv;
    d->width = width; d->height = height; d->threshold = threshold;
    d->nh = nh; d->nv = nv; d->change_frames = changeFrames;
    d->px = calloc(n, sizeof(int)); d->py = calloc(n, sizeof(int));
    d->sx = calloc(n, sizeof(double)); d->sy = calloc(n, sizeof(double));
    d->masked = calloc(n, sizeof(int));
    d->reference = calloc(n, 1);
    for (int j = 0; j < nv; j++) {
        for (int i = 0; i < nh; i++) {
            int k = j * nh + i;
            d->px[k] = (int)((i + 0.5) * width / nh);
            d->py[k] = (int)((j + 0.5) * height / nv);
            d->sx[k] = d->px[k];
            d->sy[k] = d->py[k];
        }
    }
    return d;
}

static void free_groups(halo *d)
{
    for (int g = 0; g < d->group_count; g++) {
        int k = 0;
        while (d->groups[g][k] != NULL)
            free(d->groups[g][k++]);
        free(d->groups[g]);
    }
    free(d->groups);
    d->groups = NULL;
    d->group_count = 0;
}

void HaloDetection_Destroy(halo *d)
{
    if (d == NULL)
        return;
    free_groups(d);
    free(d->px); free(d->py); free(d->sx); free(d->sy); free(d->masked); free(d->reference);
    free(d);
}

void HaloDetection_SetCalibration(halo *d, double *src, double *dst, int length, int screenWidth, int screenHeight, int h)
{
    transform t = { 0 };
    set_grid(&t, src, dst, length, h);
    for (int k = 0; k < d->nh * d->nv; k++) {
        double out[2];
        map_point(&t, d->px[k], d->py[k], out);
        d->sx[k] = out[0];
        d->sy[k] = out[1];
    }
    free(t.src);
    free(t.dst);
}

void HaloDetection_SetMaskedPoints(halo *d, double *points, int length)
{
    for (int p = 0; p < length; p++) {
        int nearest = 0;
        double best = 1e300;
        for (int k = 0; k < d->nh * d->nv; k++) {
            double dx = d->sx[k] - points[2 * p], dy = d->sy[k] - points[2 * p + 1];
            if (dx * dx + dy * dy < best) {
                best = dx * dx + dy * dy;
                nearest = k;
            }
        }
        d->masked[nearest] = 1;
    }
}

void HaloDetection_SetDebug(halo *d, int isDebug)
{
}

double ***HaloDetection_ProcessImage(halo *d, unsigned char *data, int forceAdapt, int *wasAdapted,
                                     int *fullSize, int *maxGroupSize, double *avg)
{
    int n = d->nh * d->nv, max = 0;
    double sum = 0;
    for (long i = 0; i < (long)d->width * d->height; i++)
        sum += data[i];
    *avg = sum / ((double)d->width * d->height);
    free_groups(d);
    *wasAdapted = 0;

    if (!d->has_reference || forceAdapt) {
        for (int k = 0; k < n; k++)
            d->reference[k] = data[d->py[k] * d->width + d->px[k]];
        d->has_reference = 1;
        d->due = 0;
        d->disturbed = 0;
        d->result = OK;
        *wasAdapted = 1;
    } else {
        int *group = malloc(sizeof(int) * n), *stack = malloc(sizeof(int) * n);
        for (int k = 0; k < n; k++) {
            int change = abs(data[d->py[k] * d->width + d->px[k]] - d->reference[k]);
            group[k] = !d->masked[k] && change > d->threshold ? -1 : -2;   /* -1: marked, not grouped yet */
        }
        d->groups = malloc(sizeof(double **) * n);
        for (int k = 0; k < n; k++) {
            if (group[k] != -1)
                continue;
            int top = 0, size = 0;
            double **members = calloc(n + 1, sizeof(double *));
            group[k] = d->group_count;
            stack[top++] = k;
            while (top > 0) {
                int c = stack[--top], ci = c % d->nh, cj = c / d->nh;
                double *p = malloc(sizeof(double) * 3);
                p[0] = d->sx[c];
                p[1] = d->sy[c];
                p[2] = data[d->py[c] * d->width + d->px[c]] - d->reference[c];
                members[size++] = p;
                for (int nj = cj - 1; nj <= cj + 1; nj++)
                    for (int ni = ci - 1; ni <= ci + 1; ni++)
                        if (ni >= 0 && nj >= 0 && ni < d->nh && nj < d->nv && group[nj * d->nh + ni] == -1) {
                            group[nj * d->nh + ni] = d->group_count;
                            stack[top++] = nj * d->nh + ni;
                        }
            }
            d->groups[d->group_count++] = members;
            if (size > max)
                max = size;
        }
        free(group);
        free(stack);
        /* every group as long as the longest, -1 where it is shorter */
        for (int g = 0; g < d->group_count; g++) {
            for (int m = 0; m < max; m++) {
                if (d->groups[g][m] == NULL) {
                    d->groups[g][m] = malloc(sizeof(double) * 3);
                    d->groups[g][m][0] = d->groups[g][m][1] = d->groups[g][m][2] = -1;
                }
            }
        }
        if (d->group_count == 0) {
            d->disturbed = 0;
            d->result = OK;
        } else {
            d->result = max > 1 ? HALO : MINOR;
            if (++d->disturbed >= d->change_frames)
                d->due = 1;
        }
    }
    *fullSize = d->group_count;
    *maxGroupSize = max;
    return d->groups;
}

int HaloDetection_InterpretLastResults(halo *d)
{
    if (!d->has_reference)
        return WAITING;
    if (d->due)
        return RESET_PENDING;
    return d->result;
}
