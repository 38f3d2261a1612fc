/*
 * Stand-in for the frame grabber device and its native library, which can't be had here.
 * It holds only the functions that FrameGrabber imports, and its structs mirror the C# layouts.
 * The input signal is a binary PPM picture (P6, maxval 255) named by FRMGRAB_SIGNAL, read afresh
 * at each call; unset or unreadable means no signal. FRMGRAB_VFREQ gives the vertical frequency
 * in thousandths of a hertz (60000 when unset).
 * Build: gcc -shared -fPIC -o stubs/libfrmgrab.so stubs/frmgrab.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int32_t width, height, vfreq; } V2U_VideoMode;
typedef struct { uint32_t flags; uint8_t offset_r, offset_g, offset_b, gain_r, gain_g, gain_b; } V2U_GrabParameters;
typedef struct { int32_t x, y, width, height; } V2URect;
typedef struct { void *pixbuf; uint32_t palette; V2URect crop; } V2U_GrabFrame2;

#define KEY_COUNT 28        /* members of V2UPropertyKey */
#define KEY_PRODUCT_NAME 18 /* V2UKey_ProductName */
#define VALUE_SIZE 512      /* sizeof V2UPropertyValue: its str is 256 UTF-16 chars */

typedef struct
{
    V2U_GrabParameters params;
    uint8_t props[KEY_COUNT][VALUE_SIZE];
} FrmGrabber;

/* Returns the signal's RGB pixels (malloc'ed) and its size, or NULL when there is no signal. */
static uint8_t *read_signal(int *width, int *height)
{
    const char *path = getenv("FRMGRAB_SIGNAL");
    FILE *f = path ? fopen(path, "rb") : NULL;
    uint8_t *rgb = NULL;
    int maxval;
    if (!f)
        return NULL;
    if (fscanf(f, "P6 %d %d %d", width, height, &maxval) == 3 && maxval == 255 && fgetc(f) != EOF
        && *width > 0 && *height > 0)
    {
        size_t size = (size_t)*width * *height * 3;
        rgb = malloc(size);
        if (rgb && fread(rgb, 1, size, f) != size)
        {
            free(rgb);
            rgb = NULL;
        }
    }
    fclose(f);
    return rgb;
}

FrmGrabber *FrmGrabLocal_Open(void)
{
    /* All else starts at zero, V2UKey_ProductType's V2UProductOther included. */
    FrmGrabber *fg = calloc(1, sizeof(FrmGrabber));
    const char *name = "Frame grabber stand-in";
    uint16_t *str = (uint16_t *)fg->props[KEY_PRODUCT_NAME];
    for (int i = 0; name[i]; i++)
        str[i] = (uint8_t)name[i];
    return fg;
}

void FrmGrab_Close(FrmGrabber *fg)
{
    free(fg);
}

void FrmGrab_DetectVideoMode(FrmGrabber *fg, V2U_VideoMode *mode)
{
    int width, height;
    uint8_t *rgb = read_signal(&width, &height);
    const char *vfreq = getenv("FRMGRAB_VFREQ");
    memset(mode, 0, sizeof(*mode));
    if (rgb)
    {
        mode->width = width;
        mode->height = height;
        mode->vfreq = vfreq ? atoi(vfreq) : 60000;
        free(rgb);
    }
}

/* The frame and its pixels are one block, so FrmGrab_Release frees both at once. */
V2U_GrabFrame2 *FrmGrab_Frame(FrmGrabber *fg, uint32_t palette)
{
    int width, height, bytes_in_pixel = (palette & 0xFFFF) == 2048 ? 3 : (palette & 0xFFFF) == 16 ? 2 : 0;
    uint8_t *rgb = bytes_in_pixel ? read_signal(&width, &height) : NULL;
    V2U_GrabFrame2 *frame;
    if (!rgb)
        return NULL;
    frame = malloc(sizeof(V2U_GrabFrame2) + (size_t)width * height * bytes_in_pixel);
    frame->pixbuf = frame + 1;
    frame->palette = palette;
    frame->crop = (V2URect){ 0, 0, width, height };
    for (int i = 0; i < width * height; i++)
    {
        uint8_t r = rgb[3 * i], g = rgb[3 * i + 1], b = rgb[3 * i + 2];
        uint8_t *out = (uint8_t *)frame->pixbuf + bytes_in_pixel * i;
        if (bytes_in_pixel == 3)
        {
            out[0] = b;
            out[1] = g;
            out[2] = r;
        }
        else
        {
            uint16_t word = (uint16_t)((r >> 3) << 11 | (g >> 2) << 5 | b >> 3);
            out[0] = word & 0xFF;
            out[1] = word >> 8;
        }
    }
    free(rgb);
    return frame;
}

/* Touches no grabber state: a frame may be released after its grabber was closed. */
void FrmGrab_Release(FrmGrabber *fg, V2U_GrabFrame2 *frame)
{
    free(frame);
}

void FrmGrab_GetGrabParams(FrmGrabber *fg, V2U_GrabParameters *params)
{
    *params = fg->params;
}

int FrmGrab_SetGrabParams(FrmGrabber *fg, const V2U_GrabParameters *params)
{
    fg->params = *params;
    return 1;
}

int FrmGrab_GetProperty(FrmGrabber *fg, int key, void *value)
{
    if (key < 0 || key >= KEY_COUNT)
        return 0;
    memcpy(value, fg->props[key], VALUE_SIZE);
    return 1;
}

int FrmGrab_SetProperty(FrmGrabber *fg, int key, const void *value)
{
    if (key < 0 || key >= KEY_COUNT)
        return 0;
    memcpy(fg->props[key], value, VALUE_SIZE);
    return 1;
}
