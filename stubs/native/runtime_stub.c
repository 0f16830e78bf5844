/* Stand-in for the NDI and OMT receive runtimes (Processing.NDI.Lib.x64.dll, libomt.dll), for tests on Linux; not the real SDKs. */
/*
 * It exports only the functions the program imports (Capture/NdiInterop.cs and OmtInterop in
 * Capture/Captures.cs), with the struct layouts those declarations give. Both libraries are
 * built from this one file:
 *
 *   gcc -std=c11 -Wall -Wextra -O2 -shared -fPIC -o DIR/Processing.NDI.Lib.x64.dll runtime_stub.c -lpthread
 *   gcc -std=c11 -Wall -Wextra -O2 -shared -fPIC -o DIR/libomt.dll runtime_stub.c -lpthread
 *
 * Sources are files in the folder "sources" beside the loaded library (found with dladdr, since
 * a test's environment variables do not reach getenv here):
 *   <name>.bgra  video: int32 width, int32 height, then BGRA rows top to bottom (width*4 bytes each)
 *   <name>.pcm   audio: int32 sample rate, int32 channels, int32 samples per channel, then one
 *                plane of float32 samples per channel, channel after channel
 * A source exists if it has either file. The files are read again for every frame; a file that
 * is missing, or whose size does not match its header, gives no frame.
 *
 * Video frames come about every 1001/30000 s per receiver, audio frames one block duration
 * (samples / rate) after the previous one. A frame not due within the timeout gives none.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <pthread.h>
#include <stdbool.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define NS_PER_SEC 1000000000LL
#define VIDEO_PERIOD_NS (1001LL * NS_PER_SEC / 30000)
#define FOURCC_BGRA 0x41524742 /* 'B','G','R','A' */
#define FOURCC_FPA1 0x31415046 /* 'F','P','A','1' */

/* Limits that keep a corrupt header from asking for absurd allocations. */
#define MAX_SIDE 8192
#define MAX_CHANNELS 64
#define MAX_SAMPLES (1 << 22)
#define MAX_RATE 1000000

/* Finder arrays and the discovery array are shared between threads. */
static pthread_mutex_t global_lock = PTHREAD_MUTEX_INITIALIZER;

/* ---------------------------------------------------------------- time */

static int64_t now_ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * NS_PER_SEC + ts.tv_nsec;
}

static void sleep_until(int64_t t)
{
    struct timespec ts = { .tv_sec = t / NS_PER_SEC, .tv_nsec = t % NS_PER_SEC };
    while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &ts, NULL) == EINTR)
        ;
}

/* ------------------------------------------------------- sources folder */

static char sources_dir[PATH_MAX];
static pthread_once_t sources_dir_once = PTHREAD_ONCE_INIT;

/* "sources" in the folder of the file this code was loaded from. */
static void find_sources_dir(void)
{
    Dl_info info;
    const char *lib = NULL;
    if (dladdr((void *)find_sources_dir, &info) && info.dli_fname)
        lib = info.dli_fname;
    const char *slash = lib ? strrchr(lib, '/') : NULL;
    if (slash)
        snprintf(sources_dir, sizeof sources_dir, "%.*s/sources", (int)(slash - lib), lib);
    else
        snprintf(sources_dir, sizeof sources_dir, "sources");
}

/* Path of <name><ext> in the sources folder; false for a name that is not a plain file name. */
static bool source_path(char *buf, size_t size, const char *name, const char *ext)
{
    pthread_once(&sources_dir_once, find_sources_dir);
    if (!name || !*name || strchr(name, '/'))
        return false;
    int n = snprintf(buf, size, "%s/%s%s", sources_dir, name, ext);
    return n > 0 && (size_t)n < size;
}

static bool source_file_exists(const char *name, const char *ext)
{
    char path[PATH_MAX];
    struct stat st;
    return source_path(path, sizeof path, name, ext) && stat(path, &st) == 0 && S_ISREG(st.st_mode);
}

/*
 * Reads <name><ext>: `count` int32 header values into `header`, then the payload, whose size
 * payload_size() computes from the header (0 = invalid header). The file must be exactly that
 * long. Returns the malloc'd payload, or NULL.
 */
static void *read_source_file(const char *name, const char *ext, int32_t *header, size_t count,
                              size_t (*payload_size)(const int32_t *header))
{
    char path[PATH_MAX];
    if (!source_path(path, sizeof path, name, ext))
        return NULL;
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;

    void *payload = NULL;
    struct stat st;
    if (fstat(fileno(f), &st) == 0 && fread(header, sizeof *header, count, f) == count) {
        size_t bytes = payload_size(header);
        if (bytes > 0 && (uint64_t)st.st_size == count * sizeof *header + bytes) {
            payload = malloc(bytes);
            /* A short read, or data beyond the expected end, means the file is being rewritten. */
            if (payload && (fread(payload, 1, bytes, f) != bytes || fgetc(f) != EOF)) {
                free(payload);
                payload = NULL;
            }
        }
    }
    fclose(f);
    return payload;
}

struct image {
    int32_t width, height;
    uint8_t *pixels; /* BGRA, width*4 bytes per row */
};

struct sound {
    int32_t rate, channels, samples;
    float *planes; /* channel n at planes + n*samples */
};

static size_t image_bytes(const int32_t *h)
{
    if (h[0] <= 0 || h[1] <= 0 || h[0] > MAX_SIDE || h[1] > MAX_SIDE)
        return 0;
    return (size_t)h[0] * (size_t)h[1] * 4;
}

static size_t sound_bytes(const int32_t *h)
{
    if (h[0] <= 0 || h[0] > MAX_RATE || h[1] <= 0 || h[1] > MAX_CHANNELS || h[2] <= 0 || h[2] > MAX_SAMPLES)
        return 0;
    return (size_t)h[1] * (size_t)h[2] * sizeof(float);
}

static bool read_image(const char *name, struct image *img)
{
    int32_t h[2] = { 0, 0 };
    img->pixels = read_source_file(name, ".bgra", h, 2, image_bytes);
    img->width = h[0];
    img->height = h[1];
    return img->pixels != NULL;
}

static bool read_sound(const char *name, struct sound *snd)
{
    int32_t h[3] = { 0, 0, 0 };
    snd->planes = read_source_file(name, ".pcm", h, 3, sound_bytes);
    snd->rate = h[0];
    snd->channels = h[1];
    snd->samples = h[2];
    return snd->planes != NULL;
}

/* ------------------------------------------------------- source listing */

struct name_list {
    char **names;
    int count;
};

static void name_list_free(struct name_list *list)
{
    for (int i = 0; i < list->count; i++)
        free(list->names[i]);
    free(list->names);
    list->names = NULL;
    list->count = 0;
}

static int compare_names(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* Length of the source name in a file name ending in .bgra or .pcm, else 0. */
static size_t source_stem(const char *file)
{
    static const char *const exts[] = { ".bgra", ".pcm" };
    size_t len = strlen(file);
    for (size_t i = 0; i < sizeof exts / sizeof exts[0]; i++) {
        size_t ext = strlen(exts[i]);
        if (len > ext && strcmp(file + len - ext, exts[i]) == 0)
            return len - ext;
    }
    return 0;
}

/* The sorted names of the sources now in the folder. */
static struct name_list list_sources(void)
{
    struct name_list list = { NULL, 0 };
    pthread_once(&sources_dir_once, find_sources_dir);
    DIR *dir = opendir(sources_dir);
    if (!dir)
        return list;
    struct dirent *e;
    while ((e = readdir(dir)) != NULL) {
        size_t stem = source_stem(e->d_name);
        if (stem == 0)
            continue;
        char *name = strndup(e->d_name, stem);
        if (!name)
            break;
        bool seen = false;
        for (int i = 0; i < list.count && !seen; i++)
            seen = strcmp(list.names[i], name) == 0;
        char **grown = NULL;
        if (!seen)
            grown = realloc(list.names, (list.count + 1) * sizeof *grown);
        if (grown) {
            list.names = grown;
            list.names[list.count++] = name;
        } else {
            free(name); /* a name already listed (both files exist), or out of memory */
        }
    }
    closedir(dir);
    if (list.count > 1)
        qsort(list.names, list.count, sizeof *list.names, compare_names);
    return list;
}

/* ------------------------------------------------------------ receiving */

enum got { GOT_NOTHING, GOT_VIDEO, GOT_AUDIO };

/* What NDI and OMT receivers share: the source and the pacing of each kind of frame. */
struct receiver {
    char *name;
    bool video_started, audio_started;
    int64_t video_time, audio_time; /* when the last frame of each kind was due */
    int64_t audio_period;           /* duration of the last audio frame */
};

static bool receiver_init(struct receiver *r, const char *name)
{
    memset(r, 0, sizeof *r);
    r->name = strdup(name);
    return r->name != NULL;
}

/* The time a frame due at `due` counts as sent: its due time, or now after a long gap. */
static int64_t frame_time(int64_t due, int64_t period)
{
    int64_t t = now_ns();
    return t - due > period ? t : due;
}

static int64_t sound_duration_ns(const struct sound *snd)
{
    return (int64_t)snd->samples * NS_PER_SEC / snd->rate;
}

/*
 * Waits for the next frame due among the kinds wanted and reads it from its file. Returns what
 * was read, or GOT_NOTHING after waiting the whole timeout.
 */
static enum got receive_next(struct receiver *r, bool want_video, bool want_audio, uint32_t timeout_ms,
                             struct image *img, struct sound *snd)
{
    int64_t start = now_ns();
    int64_t deadline = start + (int64_t)timeout_ms * 1000000;

    enum got kind = GOT_NOTHING;
    int64_t due = 0;
    if (want_video && source_file_exists(r->name, ".bgra")) {
        kind = GOT_VIDEO;
        due = r->video_started ? r->video_time + VIDEO_PERIOD_NS : start;
    }
    if (want_audio && source_file_exists(r->name, ".pcm")) {
        int64_t audio_due = r->audio_started ? r->audio_time + r->audio_period : start;
        if (kind == GOT_NOTHING || audio_due < due) {
            kind = GOT_AUDIO;
            due = audio_due;
        }
    }
    if (kind == GOT_NOTHING || due > deadline) {
        sleep_until(deadline);
        return GOT_NOTHING;
    }

    sleep_until(due);
    if (kind == GOT_VIDEO) {
        if (!read_image(r->name, img)) {
            sleep_until(deadline);
            return GOT_NOTHING;
        }
        r->video_time = frame_time(due, VIDEO_PERIOD_NS);
        r->video_started = true;
    } else {
        if (!read_sound(r->name, snd)) {
            sleep_until(deadline);
            return GOT_NOTHING;
        }
        r->audio_period = sound_duration_ns(snd);
        r->audio_time = frame_time(due, r->audio_period);
        r->audio_started = true;
    }
    return kind;
}

/* ================================================================== NDI */

/* Layouts as declared in NdiInterop.cs (LP64, natural alignment). */
typedef struct {
    const char *name; /* UTF-8 */
    const char *url;
} ndi_source;

typedef struct {
    bool show_local_sources;
    const char *groups;
    const char *extra_ips;
} ndi_find_create;

typedef struct {
    ndi_source source_to_connect_to;
    int color_format;
    int bandwidth;
    bool allow_video_fields;
    const char *recv_name;
} ndi_recv_create_v3;

typedef struct {
    int xres, yres;
    int fourcc;
    int frame_rate_n, frame_rate_d;
    float picture_aspect_ratio;
    int frame_format_type;
    int64_t timecode;
    uint8_t *data;
    int line_stride_in_bytes;
    const char *metadata;
    int64_t timestamp;
} ndi_video_frame_v2;

typedef struct {
    int sample_rate;
    int no_channels;
    int no_samples;
    int64_t timecode;
    float *data; /* planar: channel n at data + n*channel_stride_in_bytes */
    int channel_stride_in_bytes;
    const char *metadata;
    int64_t timestamp;
} ndi_audio_frame_v2;

_Static_assert(sizeof(ndi_source) == 16, "Source");
_Static_assert(sizeof(ndi_find_create) == 24, "FindCreate");
_Static_assert(offsetof(ndi_recv_create_v3, recv_name) == 32 && sizeof(ndi_recv_create_v3) == 40, "RecvCreateV3");
_Static_assert(offsetof(ndi_video_frame_v2, data) == 40 && sizeof(ndi_video_frame_v2) == 72, "VideoFrameV2");
_Static_assert(offsetof(ndi_audio_frame_v2, data) == 24 && sizeof(ndi_audio_frame_v2) == 56, "AudioFrameV2");

enum { NDI_FRAME_NONE = 0, NDI_FRAME_VIDEO = 1, NDI_FRAME_AUDIO = 2, NDI_FRAME_ERROR = 4 };
enum { NDI_PROGRESSIVE = 1 };

struct ndi_finder {
    struct name_list names; /* what the last get_current_sources listed */
    ndi_source *sources;
};

bool NDIlib_initialize(void)
{
    return true;
}

void *NDIlib_find_create_v2(const ndi_find_create *settings)
{
    (void)settings;
    return calloc(1, sizeof(struct ndi_finder));
}

void NDIlib_find_destroy(void *finder)
{
    struct ndi_finder *f = finder;
    if (!f)
        return;
    pthread_mutex_lock(&global_lock);
    name_list_free(&f->names);
    free(f->sources);
    free(f);
    pthread_mutex_unlock(&global_lock);
}

bool NDIlib_find_wait_for_sources(void *finder, uint32_t timeout_ms)
{
    (void)finder;
    int64_t deadline = now_ns() + (int64_t)timeout_ms * 1000000;
    for (;;) {
        struct name_list list = list_sources();
        bool any = list.count > 0;
        name_list_free(&list);
        if (any || now_ns() >= deadline)
            return any;
        sleep_until(now_ns() + 10 * 1000000);
    }
}

/* The array belongs to the finder and stays valid until the next call or find_destroy. */
const ndi_source *NDIlib_find_get_current_sources(void *finder, uint32_t *count)
{
    struct ndi_finder *f = finder;
    if (count)
        *count = 0;
    if (!f)
        return NULL;
    pthread_mutex_lock(&global_lock);
    name_list_free(&f->names);
    free(f->sources);
    f->names = list_sources();
    f->sources = f->names.count ? calloc(f->names.count, sizeof *f->sources) : NULL;
    if (!f->sources)
        name_list_free(&f->names);
    /* There is no network address here: the url repeats the name. */
    for (int i = 0; i < f->names.count; i++)
        f->sources[i] = (ndi_source){ f->names.names[i], f->names.names[i] };
    if (count)
        *count = (uint32_t)f->names.count;
    const ndi_source *result = f->sources;
    pthread_mutex_unlock(&global_lock);
    return result;
}

void *NDIlib_recv_create_v3(const ndi_recv_create_v3 *settings)
{
    if (!settings || !settings->source_to_connect_to.name)
        return NULL;
    struct receiver *r = malloc(sizeof *r);
    if (r && !receiver_init(r, settings->source_to_connect_to.name)) {
        free(r);
        r = NULL;
    }
    return r;
}

void NDIlib_recv_destroy(void *recv)
{
    struct receiver *r = recv;
    if (!r)
        return;
    free(r->name);
    free(r);
}

int NDIlib_recv_capture_v2(void *recv, ndi_video_frame_v2 *video, ndi_audio_frame_v2 *audio, void *metadata,
                           uint32_t timeout_ms)
{
    (void)metadata;
    struct receiver *r = recv;
    if (!r)
        return NDI_FRAME_ERROR;
    struct image img;
    struct sound snd;
    switch (receive_next(r, video != NULL, audio != NULL, timeout_ms, &img, &snd)) {
    case GOT_VIDEO:
        *video = (ndi_video_frame_v2){
            .xres = img.width,
            .yres = img.height,
            .fourcc = FOURCC_BGRA,
            .frame_rate_n = 30000,
            .frame_rate_d = 1001,
            .picture_aspect_ratio = (float)img.width / (float)img.height,
            .frame_format_type = NDI_PROGRESSIVE,
            .timecode = r->video_time / 100,
            .data = img.pixels,
            .line_stride_in_bytes = img.width * 4,
            .timestamp = r->video_time / 100,
        };
        return NDI_FRAME_VIDEO;
    case GOT_AUDIO:
        *audio = (ndi_audio_frame_v2){
            .sample_rate = snd.rate,
            .no_channels = snd.channels,
            .no_samples = snd.samples,
            .timecode = r->audio_time / 100,
            .data = snd.planes,
            .channel_stride_in_bytes = snd.samples * (int)sizeof(float),
            .timestamp = r->audio_time / 100,
        };
        return NDI_FRAME_AUDIO;
    default:
        return NDI_FRAME_NONE;
    }
}

void NDIlib_recv_free_video_v2(void *recv, ndi_video_frame_v2 *video)
{
    (void)recv;
    if (video) {
        free(video->data);
        video->data = NULL;
    }
}

void NDIlib_recv_free_audio_v2(void *recv, ndi_audio_frame_v2 *audio)
{
    (void)recv;
    if (audio) {
        free(audio->data);
        audio->data = NULL;
    }
}

/* ================================================================== OMT */

/* Layout of OmtInterop.MediaFrame in Captures.cs (LP64, natural alignment). */
typedef struct {
    int type;
    int64_t timestamp;
    int codec;
    int width;
    int height;
    int stride;
    int flags;
    int frame_rate_n;
    int frame_rate_d;
    float aspect_ratio;
    int color_space;
    int sample_rate;
    int channels;
    int samples_per_channel;
    void *data;
    int data_length;
    void *compressed_data;
    int compressed_length;
    void *frame_metadata;
    int frame_metadata_length;
} omt_media_frame;

_Static_assert(offsetof(omt_media_frame, codec) == 16 && offsetof(omt_media_frame, data) == 64 &&
                   offsetof(omt_media_frame, frame_metadata) == 96 && sizeof(omt_media_frame) == 112,
               "MediaFrame");

enum { OMT_FRAME_VIDEO = 2, OMT_FRAME_AUDIO = 4 };

struct omt_receiver {
    struct receiver core;
    omt_media_frame frame; /* the last frame returned; valid until the next receive or destroy */
};

static struct name_list discovery; /* owned here, rebuilt by each discovery call */

char **omt_discovery_getaddresses(int *count)
{
    pthread_mutex_lock(&global_lock);
    name_list_free(&discovery);
    discovery = list_sources();
    if (count)
        *count = discovery.count;
    char **result = discovery.names;
    pthread_mutex_unlock(&global_lock);
    return result;
}

void *omt_receive_create(const char *address, int frame_types, int format, int flags)
{
    (void)frame_types;
    (void)format;
    (void)flags;
    if (!source_file_exists(address, ".bgra") && !source_file_exists(address, ".pcm"))
        return NULL;
    struct omt_receiver *r = calloc(1, sizeof *r);
    if (r && !receiver_init(&r->core, address)) {
        free(r);
        r = NULL;
    }
    return r;
}

void omt_receive_destroy(void *instance)
{
    struct omt_receiver *r = instance;
    if (!r)
        return;
    free(r->frame.data);
    free(r->core.name);
    free(r);
}

omt_media_frame *omt_receive(void *instance, int frame_types, int timeout_ms)
{
    struct omt_receiver *r = instance;
    if (!r)
        return NULL;
    free(r->frame.data);
    memset(&r->frame, 0, sizeof r->frame);

    struct image img;
    struct sound snd;
    omt_media_frame *f = &r->frame;
    uint32_t timeout = timeout_ms > 0 ? (uint32_t)timeout_ms : 0;
    switch (receive_next(&r->core, frame_types & OMT_FRAME_VIDEO, frame_types & OMT_FRAME_AUDIO, timeout, &img, &snd)) {
    case GOT_VIDEO:
        f->type = OMT_FRAME_VIDEO;
        f->timestamp = r->core.video_time / 100;
        f->codec = FOURCC_BGRA;
        f->width = img.width;
        f->height = img.height;
        f->stride = img.width * 4;
        f->frame_rate_n = 30000;
        f->frame_rate_d = 1001;
        f->aspect_ratio = (float)img.width / (float)img.height;
        f->data = img.pixels;
        f->data_length = f->stride * img.height;
        return f;
    case GOT_AUDIO:
        f->type = OMT_FRAME_AUDIO;
        f->timestamp = r->core.audio_time / 100;
        f->codec = FOURCC_FPA1;
        f->sample_rate = snd.rate;
        f->channels = snd.channels;
        f->samples_per_channel = snd.samples;
        f->data = snd.planes;
        f->data_length = snd.channels * snd.samples * (int)sizeof(float);
        return f;
    default:
        return NULL;
    }
}

void omt_shutdown(void)
{
    pthread_mutex_lock(&global_lock);
    name_list_free(&discovery);
    pthread_mutex_unlock(&global_lock);
}
