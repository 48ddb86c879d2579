/* Stands in for the gdi32.dll and user32.dll calls of Face in View: DeleteObject frees a bitmap handle of the camera stand-in (a libgdiplus image); window messages are registered by name, and as no other program's window exists here, FindWindow finds none and nothing can be posted or sent. */
#include <pthread.h>
#include <stdint.h>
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

void *FindWindowW(const uint16_t *className, const uint16_t *windowName)
{
    return NULL;
}

int PostMessageW(void *window, unsigned message, intptr_t wParam, intptr_t lParam)
{
    return 0;
}

intptr_t SendMessageTimeoutW(void *window, unsigned message, intptr_t wParam, void *lParam, unsigned flags, unsigned timeout, intptr_t *result)
{
    return 0;
}
