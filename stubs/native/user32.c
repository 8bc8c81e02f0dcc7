/* Stand-in for the Windows user32.dll: the window calls the program makes, kept in memory. */
#include <stdint.h>
#include <pthread.h>

#define MAX_LONGS 256

static struct { intptr_t window; int index; int32_t value; } longs[MAX_LONGS];
static int long_count;
static intptr_t foreground, last_styled;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int find_long(intptr_t window, int index)
{
    for (int i = 0; i < long_count; i++)
        if (longs[i].window == window && longs[i].index == index)
            return i;
    return -1;
}

int32_t GetWindowLong(intptr_t window, int index)
{
    pthread_mutex_lock(&lock);
    int i = find_long(window, index);
    int32_t value = i < 0 ? 0 : longs[i].value;
    pthread_mutex_unlock(&lock);
    return value;
}

/* Returns the value held before, as Windows does. */
int32_t SetWindowLong(intptr_t window, int index, int32_t value)
{
    int32_t previous = 0;
    pthread_mutex_lock(&lock);
    last_styled = window;
    int i = find_long(window, index);
    if (i < 0 && long_count < MAX_LONGS)
    {
        i = long_count++;
        longs[i].window = window;
        longs[i].index = index;
        longs[i].value = 0;
    }
    if (i >= 0)
    {
        previous = longs[i].value;
        longs[i].value = value;
    }
    pthread_mutex_unlock(&lock);
    return previous;
}

/* A null window (a process with no window of its own) changes nothing, as on Windows. */
int SetForegroundWindow(intptr_t window)
{
    pthread_mutex_lock(&lock);
    if (window != 0)
        foreground = window;
    pthread_mutex_unlock(&lock);
    return window != 0;
}

/* The window last brought to the front; until one is, the program's own window (the last one whose style it
   set), since no other program's window is in front here and Mono can only use its own windows as owners. */
intptr_t GetForegroundWindow(void)
{
    pthread_mutex_lock(&lock);
    intptr_t window = foreground ? foreground : last_styled;
    pthread_mutex_unlock(&lock);
    return window;
}
