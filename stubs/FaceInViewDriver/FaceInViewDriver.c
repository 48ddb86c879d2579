/* Stands in for FaceInViewDriverInterop.dll, the camera driver's interop library: the camera shows the picture file named by FACEINVIEW_CAMERA_PICTURE. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
#define S_OK ((HRESULT)0)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_NOT_CONNECTED ((HRESULT)0x8007048F) /* HRESULT_FROM_WIN32(ERROR_DEVICE_NOT_CONNECTED) */
#define E_NOT_OPEN ((HRESULT)0x8007139F)      /* HRESULT_FROM_WIN32(ERROR_INVALID_STATE) */

/* libgdiplus, the GDI+ that System.Drawing uses off Windows. An HBITMAP made by it is an image of its
   own, which Image.FromHbitmap copies and DeleteObject (stubs/Win32) disposes. */
typedef struct { uint32_t version; void *debugCallback; int suppressThread, suppressCodecs; } GdiplusStartupInput;
int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, void *output);
int GdipLoadImageFromFile(const uint16_t *file, void **image);
int GdipGetImageWidth(void *image, uint32_t *width);
int GdipGetImageHeight(void *image, uint32_t *height);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, uint8_t *scan0, void **bitmap);
int GdipGetImageGraphicsContext(void *image, void **graphics);
int GdipDrawImageRectI(void *graphics, void *image, int x, int y, int width, int height);
int GdipDeleteGraphics(void *graphics);
int GdipCreateHBITMAPFromBitmap(void *bitmap, void **hbitmap, uint32_t background);
int GdipDisposeImage(void *image);
#define PixelFormat32bppARGB 0x26200A

static char *s_picture; /* the picture's path; NULL while closed */

/* UTF-8 to UTF-16, into a malloc'd block that has room for a BSTR's prefix of pointer size before the text. */
static uint16_t *Utf16(const char *text, uint32_t *bytes)
{
    size_t inLeft = strlen(text), outLeft = inLeft * 2;
    char *block = malloc(sizeof(void *) + outLeft + 2), *in = (char *)text, *out;
    if (!block) return NULL;
    out = block + sizeof(void *);
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    *(uint16_t *)out = 0;
    *bytes = (uint32_t)(out - block - sizeof(void *));
    return (uint16_t *)(block + sizeof(void *));
}

static void FreeUtf16(uint16_t *text) { free((char *)text - sizeof(void *)); }

HRESULT Open(void)
{
    static int started;
    const char *picture = getenv("FACEINVIEW_CAMERA_PICTURE");
    if (!picture || !*picture) return E_NOT_CONNECTED;
    if (!started)
    {
        GdiplusStartupInput input = { 1, NULL, 0, 0 };
        uintptr_t token;
        if (GdiplusStartup(&token, &input, NULL) != 0) return E_FAIL;
        started = 1;
    }
    free(s_picture);
    s_picture = strdup(picture);
    return s_picture ? S_OK : E_OUTOFMEMORY;
}

/* A BSTR: the caller frees it, from the pointer-sized prefix holding its byte length in the last 4 bytes. */
HRESULT GetCameraName(uint16_t **name)
{
    uint32_t bytes;
    if (!s_picture) return E_NOT_OPEN;
    const char *file = strrchr(s_picture, '/');
    char *text = malloc(strlen(s_picture) + 20);
    if (!text) return E_OUTOFMEMORY;
    strcpy(text, "Picture camera: ");
    strcat(text, file ? file + 1 : s_picture);
    *name = Utf16(text, &bytes);
    free(text);
    if (!*name) return E_OUTOFMEMORY;
    ((uint32_t *)*name)[-1] = bytes;
    return S_OK;
}

/* Reads the picture anew each time, as a 32-bit bitmap; a picture that cannot be read gives no frame (NULL). */
HRESULT GetFrame(void **hbitmap)
{
    void *picture = NULL, *frame = NULL, *graphics = NULL;
    uint32_t width = 0, height = 0, bytes;
    *hbitmap = NULL;
    if (!s_picture) return E_NOT_OPEN;
    uint16_t *path = Utf16(s_picture, &bytes);
    if (!path) return E_OUTOFMEMORY;
    int status = GdipLoadImageFromFile(path, &picture);
    FreeUtf16(path);
    if (status != 0) return S_OK;
    GdipGetImageWidth(picture, &width);
    GdipGetImageHeight(picture, &height);
    status = GdipCreateBitmapFromScan0((int)width, (int)height, 0, PixelFormat32bppARGB, NULL, &frame);
    if (status == 0) status = GdipGetImageGraphicsContext(frame, &graphics);
    if (status == 0) status = GdipDrawImageRectI(graphics, picture, 0, 0, (int)width, (int)height);
    if (status == 0) status = GdipCreateHBITMAPFromBitmap(frame, hbitmap, 0xFF000000);
    if (graphics) GdipDeleteGraphics(graphics);
    if (frame) GdipDisposeImage(frame);
    GdipDisposeImage(picture);
    return status == 0 ? S_OK : E_FAIL;
}

/* Succeeds also when nothing is open. */
HRESULT Close(void)
{
    free(s_picture);
    s_picture = NULL;
    return S_OK;
}

HRESULT Dispose(void)
{
    return Close();
}
