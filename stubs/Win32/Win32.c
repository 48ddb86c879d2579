/* Stands in for the gdi32.dll and user32.dll calls of Face in View and Notification Viewer: DeleteObject frees a bitmap handle of the camera stand-in (a libgdiplus image); window messages are registered by name.
   The screen reader's window (class JFW) is a plain stand-in that records what it receives: when the environment variable SCREEN_READER_MESSAGES names a file, FindWindowW finds it, each PostMessageW to it appends the line "<registered message name> <wParam> <lParam>" to that file and SendMessageTimeoutW with WM_COPYDATA appends "WM_COPYDATA <the copied text>"; both then succeed. Without the variable no window is found and nothing can be posted or sent. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int GdipDisposeImage(void *image);

int DeleteObject(void *object)
{
    return object && GdipDisposeImage(object) == 0;
}

#define MAX_MESSAGES 1024
static uint16_t *s_names[MAX_MESSAGES];
static unsigned s_count;
static pthread_mutex_t s_lock = PTHREAD_MUTEX_INITIALIZER;

static int Equal(const uint16_t *a, const uint16_t *b)
{
    while (*a && *a == *b) a++, b++;
    return *a == *b;
}

/* IDs count up from 0xC000, as on Windows; the same name gives the same ID. 0 means failure. */
unsigned RegisterWindowMessageW(const uint16_t *name)
{
    unsigned id = 0, i;
    size_t length = 0;
    if (!name || !*name) return 0;
    while (name[length]) length++;
    pthread_mutex_lock(&s_lock);
    for (i = 0; i < s_count && !id; i++)
        if (Equal(s_names[i], name)) id = 0xC000 + i;
    if (!id && s_count < MAX_MESSAGES && (s_names[s_count] = malloc((length + 1) * 2)))
    {
        memcpy(s_names[s_count], name, (length + 1) * 2);
        id = 0xC000 + s_count++;
    }
    pthread_mutex_unlock(&s_lock);
    return id;
}

#define WM_COPYDATA 0x004A
static char s_readerWindow;

typedef struct
{
    intptr_t dwData;
    int cbData;
    const uint16_t *lpData;
} COPYDATASTRUCT;

/* Appends the UTF-16 text as UTF-8 (code units below 0x800, others as three bytes). */
static void WriteText(FILE *file, const uint16_t *text, size_t length)
{
    size_t i;
    for (i = 0; i < length && text[i]; i++)
    {
        unsigned c = text[i];
        if (c < 0x80) fputc(c, file);
        else if (c < 0x800) fputc(0xC0 | c >> 6, file), fputc(0x80 | (c & 0x3F), file);
        else fputc(0xE0 | c >> 12, file), fputc(0x80 | (c >> 6 & 0x3F), file), fputc(0x80 | (c & 0x3F), file);
    }
}

/* The file SCREEN_READER_MESSAGES names, opened to append, if the window is the screen reader's. */
static FILE *ReaderMessages(void *window)
{
    const char *path = getenv("SCREEN_READER_MESSAGES");
    return window == &s_readerWindow && path && *path ? fopen(path, "a") : NULL;
}

void *FindWindowW(const uint16_t *className, const uint16_t *windowName)
{
    static const uint16_t readerClass[] = { 'J', 'F', 'W', 0 };
    const char *path = getenv("SCREEN_READER_MESSAGES");
    return path && *path && className && Equal(className, readerClass) ? &s_readerWindow : NULL;
}

int PostMessageW(void *window, unsigned message, intptr_t wParam, intptr_t lParam)
{
    FILE *file = ReaderMessages(window);
    if (!file) return 0;
    pthread_mutex_lock(&s_lock);
    if (message >= 0xC000 && message < 0xC000 + s_count) WriteText(file, s_names[message - 0xC000], (size_t)-1);
    else fprintf(file, "%u", message);
    pthread_mutex_unlock(&s_lock);
    fprintf(file, " %ld %ld\n", (long)wParam, (long)lParam);
    fclose(file);
    return 1;
}

intptr_t SendMessageTimeoutW(void *window, unsigned message, intptr_t wParam, void *lParam, unsigned flags, unsigned timeout, intptr_t *result)
{
    const COPYDATASTRUCT *copyData = lParam;
    FILE *file;
    if (message != WM_COPYDATA || !copyData || !(file = ReaderMessages(window))) return 0;
    fputs("WM_COPYDATA ", file);
    WriteText(file, copyData->lpData, (size_t)copyData->cbData / 2);
    fputc('\n', file);
    fclose(file);
    if (result) *result = 0;
    return 1;
}
