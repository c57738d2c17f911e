/*
 * Stand-in for the Windows gdi32 functions that AresTextWriter (the topic preview's text painter)
 * calls: ExtTextOutW, GetTextExtentPointW, SetTextColor, SelectObject, SetBkColor, SetBkMode and
 * DeleteObject. Mono maps gdi32 to libgdiplus, which exports none of them; callisto.exe.config
 * maps gdi32 to this library instead.
 *
 * Under Mono, Graphics.GetHdc hands out the libgdiplus graphics object and Font.ToHfont the
 * libgdiplus font object, so this library paints with libgdiplus itself. It keeps one device
 * state (text colour, background colour and mode, selected font) for the whole process, as only
 * the UI thread paints. A font passed to SelectObject is copied, because its owner may delete it
 * while it is still selected. SelectObject hands back the font it replaces, so that the caller
 * can select it again: before any other, the device context's own, a 13 px sans-serif that this
 * library keeps. GetTextExtentPointW gets a 32-bit cut of the handle, so it measures on a scratch
 * graphics of its own with the selected font.
 */
#include <stdint.h>
#include <stddef.h>

typedef int GpStatus;
typedef struct { float X, Y, Width, Height; } RectF;

GpStatus GdipGetDC(void *graphics, void **hdc);
GpStatus GdipReleaseDC(void *graphics, void *hdc);
GpStatus GdipDrawString(void *graphics, const uint16_t *text, int length, void *font, const RectF *layout, void *format, void *brush);
GpStatus GdipMeasureString(void *graphics, const uint16_t *text, int length, void *font, const RectF *layout, void *format, RectF *box, int *fitted, int *lines);
GpStatus GdipCreateSolidFill(uint32_t argb, void **brush);
GpStatus GdipDeleteBrush(void *brush);
GpStatus GdipFillRectangle(void *graphics, void *brush, float x, float y, float width, float height);
GpStatus GdipCloneFont(void *font, void **clone);
GpStatus GdipDeleteFont(void *font);
GpStatus GdipGetGenericFontFamilySansSerif(void **family);
GpStatus GdipCreateFont(void *family, float size, int style, int unit, void **font);
GpStatus GdipStringFormatGetGenericTypographic(void **format);
GpStatus GdipCloneStringFormat(void *format, void **clone);
GpStatus GdipGetStringFormatFlags(void *format, int *flags);
GpStatus GdipSetStringFormatFlags(void *format, int flags);
GpStatus GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);
GpStatus GdipGetImageGraphicsContext(void *image, void **graphics);

#define OPAQUE 2
#define UNIT_PIXEL 2
#define PIXEL_FORMAT_32BPP_ARGB 0x26200A
#define MEASURE_TRAILING_SPACES 0x800

static uint32_t text_color = 0, back_color = 0xFFFFFF;
static int back_mode = OPAQUE;
static void *selected = NULL, *selected_font = NULL, *stock_font = NULL, *scratch = NULL, *format = NULL;

/* COLORREF is 0x00BBGGRR; GDI+ takes 0xAARRGGBB. */
static uint32_t argb(uint32_t c)
{
    return 0xFF000000u | ((c & 0xFF) << 16) | (c & 0xFF00) | ((c >> 16) & 0xFF);
}

/* Typographic layout that counts trailing spaces, so a space has a width. */
static void *text_format(void)
{
    if (format == NULL) {
        void *generic;
        int flags = 0;
        GdipStringFormatGetGenericTypographic(&generic);
        GdipCloneStringFormat(generic, &format);
        GdipGetStringFormatFlags(format, &flags);
        GdipSetStringFormatFlags(format, flags | MEASURE_TRAILING_SPACES);
    }
    return format;
}

static void *stock(void)
{
    if (stock_font == NULL) {
        void *family;
        GdipGetGenericFontFamilySansSerif(&family);
        GdipCreateFont(family, 13.0f, 0, UNIT_PIXEL, &stock_font);
    }
    return stock_font;
}

static void *current_font(void)
{
    return selected_font != NULL ? selected_font : stock();
}

static RectF measure(void *graphics, const uint16_t *text, int count)
{
    RectF layout = { 0, 0, 0, 0 }, box = { 0, 0, 0, 0 };
    int fitted, lines;
    GdipMeasureString(graphics, text, count, current_font(), &layout, text_format(), &box, &fitted, &lines);
    return box;
}

uint32_t SetTextColor(void *hdc, uint32_t color)
{
    uint32_t old = text_color;
    text_color = color;
    return old;
}

uint32_t SetBkColor(void *hdc, uint32_t color)
{
    uint32_t old = back_color;
    back_color = color;
    return old;
}

int SetBkMode(void *hdc, int mode)
{
    int old = back_mode;
    back_mode = mode;
    return old;
}

void *SelectObject(void *hdc, void *font)
{
    void *old = selected != NULL ? selected : stock(), *clone = NULL;
    if (font == stock()) {
        if (selected_font != NULL)
            GdipDeleteFont(selected_font);
        selected_font = selected = NULL;
    } else if (font != NULL && GdipCloneFont(font, &clone) == 0) {
        if (selected_font != NULL)
            GdipDeleteFont(selected_font);
        selected_font = clone;
        selected = font;
    }
    return old;
}

/* The fonts handed in belong to their managed Font objects, which delete them. */
int DeleteObject(void *object)
{
    return 1;
}

int GetTextExtentPointW(int hdc, const uint16_t *text, int count, int size[2])
{
    RectF box;
    if (scratch == NULL) {
        void *bitmap;
        GdipCreateBitmapFromScan0(1, 1, 0, PIXEL_FORMAT_32BPP_ARGB, NULL, &bitmap);
        GdipGetImageGraphicsContext(bitmap, &scratch);
    }
    box = measure(scratch, text, count);
    size[0] = (int)(box.Width + 0.5f);
    size[1] = (int)(box.Height + 0.5f);
    return 1;
}

/* The graphics is busy between GetHdc and ReleaseHdc, so it is released while drawing. */
int ExtTextOutW(void *hdc, int x, int y, int options, void *rect, const uint16_t *text, int count, int *dx)
{
    RectF layout = { (float)x, (float)y, 0, 0 };
    void *brush, *again;
    GdipReleaseDC(hdc, hdc);
    if (back_mode == OPAQUE) {
        RectF box = measure(hdc, text, count);
        GdipCreateSolidFill(argb(back_color), &brush);
        GdipFillRectangle(hdc, brush, (float)x, (float)y, box.Width, box.Height);
        GdipDeleteBrush(brush);
    }
    GdipCreateSolidFill(argb(text_color), &brush);
    GdipDrawString(hdc, text, count, current_font(), &layout, text_format(), brush);
    GdipDeleteBrush(brush);
    GdipGetDC(hdc, &again);
    return 1;
}
