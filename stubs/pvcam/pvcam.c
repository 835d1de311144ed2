/*
 * Stand-in for Photometrics' PVCAM library with one Quantix 6303e camera attached: a device
 * that these machines do not have, simulated just far enough for the driver to run. It exports
 * the pl_* entry points that src/PVCam.cs declares, with PVCAM's C types.
 *
 * The camera: a 3072x2048 sensor, 12 bits; temperatures in hundredths of a degree, the CCD
 * temperature falling from 20 C towards the setpoint with a time constant of one second.
 *
 * The frame, for a pixel at binned column x and row y of the sensor (a region's first pixel is at
 * s1 / sbin, p1 / pbin):
 *   value = 100 + gain * exposure_ms * sbin * pbin * (x % 10 + 10 * (y % 10)) / 1000
 * with the shutter open (a dark frame, shutter never open, gets no light: 100), clipped to 4095.
 * It is filled when the exposure time has passed, at the first status check after it.
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

typedef int16_t int16;
typedef uint16_t uns16;
typedef uint32_t uns32;
typedef uint16_t rs_bool;

typedef struct
{
    uns16 s1, s2, sbin, p1, p2, pbin;
} rgn_type;

#define CAMERA_NAME "Quantix6303e"
#define CHIP_NAME "KAF6303e"
#define WIDTH 3072
#define HEIGHT 2048
#define HANDLE 1

#define PARAM_CHIP_NAME 218235009u
#define PARAM_SER_SIZE 100794426u
#define PARAM_PAR_SIZE 100794425u
#define PARAM_GAIN_INDEX 16908800u
#define PARAM_SPDTAB_INDEX 16908801u
#define PARAM_TEMP 16908813u
#define PARAM_TEMP_SETPOINT 16908814u
#define PARAM_CLEAR_CYCLES 100794465u
#define PARAM_CLEAR_MODE 151126539u
#define ATTR_CURRENT 0
#define ATTR_AVAIL 8
#define OPEN_NEVER 0

enum { READOUT_NOT_ACTIVE = 0, EXPOSURE_IN_PROGRESS = 1, READOUT_IN_PROGRESS = 2, READOUT_COMPLETE = 3 };
enum { ERR_NOT_INIT = 1, ERR_ALREADY_INIT, ERR_NO_CAMERA, ERR_BAD_PARAM, ERR_BAD_REGION, ERR_NO_SEQUENCE };
static const char *messages[] = { "no error", "not initialised", "already init", "no such camera",
                                  "bad parameter", "bad region", "no sequence" };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int initialised, open_camera, sequence, status;
static int16 error_code;
static int16 setpoint, gain_index, speed_index, clear_mode, shutter_mode;
static uns16 clear_cycles, open_delay, close_delay;
static double temp_start, temp_since;
static rgn_type region;
static uns32 exposure_ms, frame_bytes;
static uns16 *frame;
static double exposure_start;

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static rs_bool fail(int16 code)
{
    error_code = code;
    return 0;
}

static double temperature(void)
{
    return setpoint + (temp_start - setpoint) * exp(-(now() - temp_since));
}

static int camera_ok(int16 hcam)
{
    if (!initialised)
        return fail(ERR_NOT_INIT);
    if (!open_camera || hcam != HANDLE)
        return fail(ERR_NO_CAMERA);
    return 1;
}

rs_bool pl_pvcam_init(void)
{
    if (initialised)
        return fail(ERR_ALREADY_INIT);
    initialised = 1;
    return 1;
}

rs_bool pl_pvcam_uninit(void)
{
    if (!initialised)
        return fail(ERR_NOT_INIT);
    initialised = open_camera = sequence = 0;
    return 1;
}

rs_bool pl_pvcam_get_ver(uns16 *version)
{
    if (!initialised)
        return fail(ERR_NOT_INIT);
    *version = 0x0312; /* 3.1.2 */
    return 1;
}

rs_bool pl_cam_get_total(int16 *total)
{
    if (!initialised)
        return fail(ERR_NOT_INIT);
    *total = 1;
    return 1;
}

rs_bool pl_cam_get_name(int16 number, char *name)
{
    if (!initialised)
        return fail(ERR_NOT_INIT);
    if (number != 0)
        return fail(ERR_NO_CAMERA);
    strcpy(name, CAMERA_NAME);
    return 1;
}

rs_bool pl_cam_open(const char *name, int16 *hcam, int16 mode)
{
    if (!initialised)
        return fail(ERR_NOT_INIT);
    if (open_camera || strcmp(name, CAMERA_NAME) != 0)
        return fail(ERR_NO_CAMERA);
    open_camera = 1;
    *hcam = HANDLE;
    setpoint = 2000;
    temp_start = 2000;
    temp_since = now();
    gain_index = 1;
    status = READOUT_NOT_ACTIVE;
    return 1;
}

rs_bool pl_cam_close(int16 hcam)
{
    if (!camera_ok(hcam))
        return 0;
    open_camera = 0;
    return 1;
}

rs_bool pl_cam_check(int16 hcam)
{
    return camera_ok(hcam);
}

int16 pl_error_code(void)
{
    return error_code;
}

rs_bool pl_error_message(int16 code, char *message)
{
    if (code < 0 || code > ERR_NO_SEQUENCE)
        return fail(ERR_BAD_PARAM);
    strcpy(message, messages[code]);
    return 1;
}

/* The settable parameters, each kept as the 16 bits it was set with; NULL for the others. */
static void *settable(uns32 id)
{
    switch (id)
    {
    case PARAM_GAIN_INDEX: return &gain_index;
    case PARAM_SPDTAB_INDEX: return &speed_index;
    case PARAM_TEMP_SETPOINT: return &setpoint;
    case PARAM_CLEAR_CYCLES: return &clear_cycles;
    case PARAM_CLEAR_MODE: return &clear_mode;
    }
    return NULL;
}

rs_bool pl_get_param(int16 hcam, uns32 id, int16 attribute, void *value)
{
    if (!camera_ok(hcam))
        return 0;
    int known = settable(id) || id == PARAM_CHIP_NAME || id == PARAM_SER_SIZE || id == PARAM_PAR_SIZE
                || id == PARAM_TEMP;
    if (!known || (attribute != ATTR_CURRENT && attribute != ATTR_AVAIL))
        return fail(ERR_BAD_PARAM);
    if (attribute == ATTR_AVAIL)
        *(uint8_t *)value = 1;
    else if (id == PARAM_CHIP_NAME)
        strcpy(value, CHIP_NAME);
    else if (id == PARAM_SER_SIZE)
        *(uns16 *)value = WIDTH;
    else if (id == PARAM_PAR_SIZE)
        *(uns16 *)value = HEIGHT;
    else if (id == PARAM_TEMP)
        *(int16 *)value = (int16)lround(temperature());
    else
        memcpy(value, settable(id), 2);
    return 1;
}

rs_bool pl_set_param(int16 hcam, uns32 id, void *value)
{
    if (!camera_ok(hcam))
        return 0;
    if (!settable(id))
        return fail(ERR_BAD_PARAM);
    if (id == PARAM_TEMP_SETPOINT)
    {
        temp_start = temperature();
        temp_since = now();
    }
    memcpy(settable(id), value, 2);
    return 1;
}

rs_bool pl_shtr_set_open_mode(int16 hcam, int16 mode)
{
    if (!camera_ok(hcam))
        return 0;
    shutter_mode = mode;
    return 1;
}

rs_bool pl_shtr_set_open_dly(int16 hcam, uns16 delay)
{
    if (!camera_ok(hcam))
        return 0;
    open_delay = delay;
    return 1;
}

rs_bool pl_shtr_set_close_dly(int16 hcam, uns16 delay)
{
    if (!camera_ok(hcam))
        return 0;
    close_delay = delay;
    return 1;
}

rs_bool pl_exp_init_seq(void)
{
    if (!initialised)
        return fail(ERR_NOT_INIT);
    sequence = 1;
    return 1;
}

rs_bool pl_exp_uninit_seq(void)
{
    if (!sequence)
        return fail(ERR_NO_SEQUENCE);
    sequence = 0;
    return 1;
}

rs_bool pl_exp_setup_seq(int16 hcam, uns16 exposures, uns16 regions, const rgn_type *rgn, int16 mode,
                         uns32 time_ms, uns32 *bytes)
{
    if (!camera_ok(hcam))
        return 0;
    if (!sequence)
        return fail(ERR_NO_SEQUENCE);
    if (exposures != 1 || regions != 1 || rgn->s1 > rgn->s2 || rgn->s2 >= WIDTH || rgn->p1 > rgn->p2
        || rgn->p2 >= HEIGHT || rgn->sbin == 0 || rgn->pbin == 0)
        return fail(ERR_BAD_REGION);
    region = *rgn;
    exposure_ms = time_ms;
    frame_bytes = (uns32)((region.s2 - region.s1 + 1) / region.sbin) * ((region.p2 - region.p1 + 1) / region.pbin) * 2;
    *bytes = frame_bytes;
    return 1;
}

rs_bool pl_exp_start_seq(int16 hcam, void *buffer)
{
    if (!camera_ok(hcam))
        return 0;
    if (!sequence || frame_bytes == 0)
        return fail(ERR_NO_SEQUENCE);
    pthread_mutex_lock(&lock);
    frame = buffer;
    exposure_start = now();
    status = EXPOSURE_IN_PROGRESS;
    pthread_mutex_unlock(&lock);
    return 1;
}

static void read_out(void)
{
    int width = (region.s2 - region.s1 + 1) / region.sbin;
    int height = (region.p2 - region.p1 + 1) / region.pbin;
    int left = region.s1 / region.sbin, top = region.p1 / region.pbin; /* the region's first binned pixel */
    long light = shutter_mode == OPEN_NEVER ? 0 : (long)gain_index * exposure_ms * region.sbin * region.pbin;
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            long value = 100 + light * ((left + x) % 10 + 10 * ((top + y) % 10)) / 1000;
            frame[(long)y * width + x] = (uns16)(value > 4095 ? 4095 : value);
        }
}

rs_bool pl_exp_check_status(int16 hcam, int16 *exposure_status, uns32 *bytes_arrived)
{
    if (!camera_ok(hcam))
        return 0;
    if (pthread_mutex_trylock(&lock) != 0)
    {
        /* another caller is reading the frame out, or the exposure is starting or ending */
        *exposure_status = READOUT_IN_PROGRESS;
        *bytes_arrived = 0;
        return 1;
    }
    if (status == EXPOSURE_IN_PROGRESS && now() - exposure_start >= exposure_ms / 1000.0)
    {
        read_out();
        status = READOUT_COMPLETE;
    }
    *exposure_status = (int16)status;
    *bytes_arrived = status == READOUT_COMPLETE ? frame_bytes : 0;
    pthread_mutex_unlock(&lock);
    return 1;
}

rs_bool pl_exp_finish_seq(int16 hcam, void *buffer, int16 hbuf)
{
    if (!camera_ok(hcam))
        return 0;
    pthread_mutex_lock(&lock);
    status = READOUT_NOT_ACTIVE;
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Ends the exposure with no image; the shutter closes and the sensor is cleared. */
rs_bool pl_exp_abort(int16 hcam, int16 camera_state)
{
    if (!camera_ok(hcam))
        return 0;
    pthread_mutex_lock(&lock);
    status = READOUT_NOT_ACTIVE;
    pthread_mutex_unlock(&lock);
    return 1;
}
