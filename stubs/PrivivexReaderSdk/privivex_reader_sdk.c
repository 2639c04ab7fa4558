/*
 * Stand-in for the reader's native SDK (PrivivexReaderSdk.dll) and for the network barcode reader
 * behind it, which can't be had here. Built as libPrivivexReaderSdk.so next to each program.
 *
 * - Readers found by a search: the addresses in PRIVIVEX_READERS (comma-separated), 127.0.0.1
 *   when unset. Connecting succeeds only for one of them; nothing goes over the network.
 * - The camera: the 8-bit binary PGM (P5) and PPM (P6) images in the folder PRIVIVEX_READER_IMAGES,
 *   in name order, one image per trigger, starting over after the last. A PGM is handed on as
 *   FORMAT_GRAYSCALE, a PPM as FORMAT_RGB. Every barcode in the image is decoded with zbar.
 * - Lights: each switch is printed as one line to stderr.
 *
 * Structs and status codes match PrivivexReaderSDK.cs; memory handed to the programs comes from
 * malloc, since they free it with Marshal.FreeHGlobal.
 */
#include <dirent.h>
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <zbar.h>

typedef enum { Success, NotConnected, ConnectionFailed, ExcuteFailed, ReadFailed, InvalidData, SocketError } ReaderStatus;

typedef struct { double x, y; } PointF;
typedef struct { PointF points[4]; } Corner;

typedef struct {
    int category;
    char decodedFormat[64];
    char content[256];
    Corner corner;
    char ppm[256];
    char codeScoreDetail[128];
} DecodeInfo;

typedef struct {
    int width;
    int height;
    int format; /* 0 = FORMAT_GRAYSCALE, 1 = FORMAT_RGB */
    unsigned char *pixels;
} ImageInfo;

typedef struct {
    int mode;
    int size;
    DecodeInfo *Info;
    int bResult;
    int decodeTime;
    int readTime;
    ImageInfo imageInfo;
} DecodeInfos;

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t changed;
    int connected;
    int triggers;    /* reads queued by privivex_reader_trigger */
    int waiters;     /* calls inside privivex_reader_get_barcode_data */
    int destroyed;
    unsigned frame;  /* how many images have been taken */
} Reader;

static const char *light_names[] = { "TopLight", "BottomLight", "LocateLight" };

static double now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1e6;
}

/* The configured reader addresses, as a malloc'd array of malloc'd strings. */
static char **reader_addresses(int *count)
{
    const char *env = getenv("PRIVIVEX_READERS");
    char *list = strdup(env ? env : "127.0.0.1"), *save = NULL, *ip;
    char **ips = malloc(sizeof(char *) * (strlen(list) / 2 + 1));
    *count = 0;
    for (ip = strtok_r(list, ", ", &save); ip; ip = strtok_r(NULL, ", ", &save))
        ips[(*count)++] = strdup(ip);
    free(list);
    return ips;
}

void privivex_reader_release_readers(char **ips, int outCount)
{
    if (!ips) return;
    for (int i = 0; i < outCount; i++) free(ips[i]);
    free(ips);
}

void *privivex_reader_create(void)
{
    Reader *r = calloc(1, sizeof(Reader));
    if (!r) return NULL;
    pthread_mutex_init(&r->lock, NULL);
    pthread_cond_init(&r->changed, NULL);
    return r;
}

char **privivex_reader_search_readers(Reader *r, int *outCount)
{
    if (outCount) *outCount = 0;
    if (!r || !outCount) return NULL;
    char **ips = reader_addresses(outCount);
    if (*outCount == 0) {
        free(ips);
        return NULL;
    }
    return ips;
}

ReaderStatus privivex_reader_connect(Reader *r, const char *ip)
{
    if (!r || !ip) return ConnectionFailed;
    int count, found = 0;
    char **ips = reader_addresses(&count);
    for (int i = 0; i < count; i++) found |= strcmp(ips[i], ip) == 0;
    privivex_reader_release_readers(ips, count);
    if (!found) return ConnectionFailed;
    pthread_mutex_lock(&r->lock);
    r->connected = 1;
    r->triggers = 0;
    pthread_mutex_unlock(&r->lock);
    return Success;
}

ReaderStatus privivex_reader_trigger(Reader *r)
{
    if (!r) return NotConnected;
    pthread_mutex_lock(&r->lock);
    ReaderStatus status = r->connected ? Success : NotConnected;
    if (status == Success) {
        r->triggers++;
        pthread_cond_broadcast(&r->changed);
    }
    pthread_mutex_unlock(&r->lock);
    return status;
}

ReaderStatus privivex_reader_control_light(Reader *r, int type, int status)
{
    if (!r) return NotConnected;
    if (type < 0 || type > 2) return InvalidData;
    pthread_mutex_lock(&r->lock);
    int connected = r->connected;
    pthread_mutex_unlock(&r->lock);
    if (!connected) return NotConnected;
    fprintf(stderr, "reader light %s %s\n", light_names[type], status ? "on" : "off");
    return Success;
}

static int netpbm_name(const struct dirent *e)
{
    size_t n = strlen(e->d_name);
    return n > 4 && (strcmp(e->d_name + n - 4, ".pgm") == 0 || strcmp(e->d_name + n - 4, ".ppm") == 0);
}

static int skip_space_and_comments(FILE *f)
{
    int c;
    while ((c = fgetc(f)) != EOF) {
        if (c == '#') {
            while ((c = fgetc(f)) != EOF && c != '\n') {}
        } else if (c != ' ' && c != '\t' && c != '\r' && c != '\n') {
            ungetc(c, f);
            return 1;
        }
    }
    return 0;
}

/* Reads an 8-bit binary PGM or PPM into a malloc'd buffer of width * height * channels bytes. */
static unsigned char *read_netpbm(const char *path, int *width, int *height, int *channels)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    unsigned char *pixels = NULL;
    int maxval;
    char magic[3] = { 0 };
    if (fread(magic, 1, 2, f) == 2 && (*channels = strcmp(magic, "P5") == 0 ? 1 : strcmp(magic, "P6") == 0 ? 3 : 0)
        && skip_space_and_comments(f) && fscanf(f, "%d", width) == 1
        && skip_space_and_comments(f) && fscanf(f, "%d", height) == 1
        && skip_space_and_comments(f) && fscanf(f, "%d", &maxval) == 1
        && maxval > 0 && maxval < 256 && *width > 0 && *height > 0 && fgetc(f) != EOF) {
        size_t size = (size_t)*width * *height * *channels;
        pixels = malloc(size);
        if (pixels && fread(pixels, 1, size, f) != size) {
            free(pixels);
            pixels = NULL;
        }
    }
    fclose(f);
    return pixels;
}

/* Takes the next image of PRIVIVEX_READER_IMAGES, or NULL when there is none. */
static unsigned char *next_image(unsigned frame, int *width, int *height, int *channels)
{
    const char *dir = getenv("PRIVIVEX_READER_IMAGES");
    struct dirent **names;
    int n = dir ? scandir(dir, &names, netpbm_name, alphasort) : -1;
    if (n <= 0) return NULL;
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", dir, names[frame % n]->d_name);
    for (int i = 0; i < n; i++) free(names[i]);
    free(names);
    return read_netpbm(path, width, height, channels);
}

static void decode(unsigned char *pixels, int width, int height, DecodeInfos *result)
{
    zbar_image_scanner_t *scanner = zbar_image_scanner_create();
    zbar_image_scanner_set_config(scanner, 0, ZBAR_CFG_ENABLE, 1);
    zbar_image_t *image = zbar_image_create();
    zbar_image_set_format(image, zbar_fourcc('Y', '8', '0', '0'));
    zbar_image_set_size(image, width, height);
    zbar_image_set_data(image, pixels, (unsigned long)width * height, NULL);

    int count = zbar_scan_image(scanner, image);
    result->Info = count > 0 ? calloc(count, sizeof(DecodeInfo)) : NULL;
    result->size = 0;
    for (const zbar_symbol_t *s = zbar_image_first_symbol(image); s && result->Info && result->size < count;
         s = zbar_symbol_next(s)) {
        DecodeInfo *info = &result->Info[result->size++];
        info->category = zbar_symbol_get_type(s);
        snprintf(info->decodedFormat, sizeof info->decodedFormat, "%s", zbar_get_symbol_name(zbar_symbol_get_type(s)));
        snprintf(info->content, sizeof info->content, "%s", zbar_symbol_get_data(s));
        /* The four corners are the bounding box of zbar's location points, clockwise. */
        double x0 = width, y0 = height, x1 = 0, y1 = 0;
        for (unsigned i = 0; i < zbar_symbol_get_loc_size(s); i++) {
            double x = zbar_symbol_get_loc_x(s, i), y = zbar_symbol_get_loc_y(s, i);
            if (x < x0) x0 = x;
            if (x > x1) x1 = x;
            if (y < y0) y0 = y;
            if (y > y1) y1 = y;
        }
        info->corner = (Corner){ { { x0, y0 }, { x1, y0 }, { x1, y1 }, { x0, y1 } } };
    }
    zbar_image_destroy(image);
    zbar_image_scanner_destroy(scanner);
}

ReaderStatus privivex_reader_get_barcode_data(Reader *r, DecodeInfos *result, int timeoutMs)
{
    if (!r || !result) return ExcuteFailed;
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += timeoutMs / 1000;
    deadline.tv_nsec += (long)(timeoutMs % 1000) * 1000000;
    if (deadline.tv_nsec >= 1000000000) {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000;
    }

    pthread_mutex_lock(&r->lock);
    r->waiters++;
    int timedOut = 0;
    while (r->connected && !r->destroyed && r->triggers == 0 && !timedOut)
        timedOut = pthread_cond_timedwait(&r->changed, &r->lock, &deadline) == ETIMEDOUT;
    ReaderStatus status = !r->connected || r->destroyed ? NotConnected : r->triggers == 0 ? SocketError : Success;
    unsigned frame = r->frame;
    if (status == Success) {
        r->triggers--;
        r->frame++;
    }
    r->waiters--;
    pthread_cond_broadcast(&r->changed);
    pthread_mutex_unlock(&r->lock);
    if (status != Success) return status;

    double start = now_ms();
    int width, height, channels;
    unsigned char *pixels = next_image(frame, &width, &height, &channels);
    if (!pixels) return ReadFailed;
    double read = now_ms();
    memset(result, 0, sizeof *result);
    /* zbar reads gray: an RGB image is decoded from its luma. */
    unsigned char *gray = pixels;
    if (channels == 3 && (gray = malloc((size_t)width * height)))
        for (size_t i = 0; i < (size_t)width * height; i++)
            gray[i] = (299 * pixels[3 * i] + 587 * pixels[3 * i + 1] + 114 * pixels[3 * i + 2]) / 1000;
    if (gray) decode(gray, width, height, result);
    if (gray != pixels) free(gray);
    result->bResult = result->size > 0;
    result->decodeTime = (int)(now_ms() - read + 0.5);
    result->readTime = (int)(read - start + 0.5);
    result->imageInfo = (ImageInfo){ width, height, channels == 3, pixels };
    return Success;
}

int privivex_reader_disconnect(Reader *r)
{
    if (!r) return NotConnected;
    pthread_mutex_lock(&r->lock);
    r->connected = 0;
    r->triggers = 0;
    pthread_cond_broadcast(&r->changed);
    pthread_mutex_unlock(&r->lock);
    return Success;
}

void privivex_reader_destroy(Reader *r)
{
    if (!r) return;
    /* A call still waiting for a read is woken and let out before the handle goes. */
    pthread_mutex_lock(&r->lock);
    r->destroyed = 1;
    pthread_cond_broadcast(&r->changed);
    while (r->waiters > 0) pthread_cond_wait(&r->changed, &r->lock);
    pthread_mutex_unlock(&r->lock);
    pthread_cond_destroy(&r->changed);
    pthread_mutex_destroy(&r->lock);
    free(r);
}
