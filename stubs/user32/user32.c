/*
 * Stand-in for the Windows user32 on Mono/Linux (there is no user32 there).
 * Built to bin/libuser32stub.so by stubs/kernel32/kernel32.csproj; bin/JetBrains.Platform.Util.dll.config
 * maps "user32.dll" to it.
 * Holds only what 027's JetDispatcher pumps and waits with (041's User32Dll and Win32Declarations):
 * PeekMessageW, TranslateMessage, DispatchMessageW, MsgWaitForMultipleObjects(Ex); and GetFocus, which 004's data
 * rule finder asks for the focused window.
 * Each thread has its own message queue (MSG records as 041 lays them out), made on first use;
 * nothing on that path posts, so no posting function is here. There are no windows and no window
 * procedures: DispatchMessageW returns 0, TranslateMessage makes no character messages and returns 0.
 * The waits take no handles (nCount 0, as JetDispatcher calls them) and wait on the queue's condition
 * until it holds a message or the timeout passes.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { void *hwnd; uint32_t message; intptr_t wParam, lParam; uint32_t time; POINT pt; } MSG;

#define QUEUE_SIZE 1024
#define PM_REMOVE 1
#define INFINITE 0xFFFFFFFFu
#define WAIT_OBJECT_0 0u
#define WAIT_TIMEOUT 0x102u

typedef struct {
  pthread_mutex_t lock;
  pthread_cond_t posted;
  MSG items[QUEUE_SIZE];
  unsigned head, count;
} Queue;

static __thread Queue *my_queue;

static Queue *thread_queue(void)
{
  if (!my_queue) {
    Queue *q = calloc(1, sizeof(Queue));
    pthread_mutex_init(&q->lock, NULL);
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&q->posted, &attr);
    pthread_condattr_destroy(&attr);
    my_queue = q;
  }
  return my_queue;
}

static int matches(const MSG *m, void *hwnd, uint32_t min, uint32_t max)
{
  if (hwnd && m->hwnd != hwnd)
    return 0;
  return (min == 0 && max == 0) || (m->message >= min && m->message <= max);
}

int PeekMessageW(MSG *msg, void *hwnd, uint32_t min, uint32_t max, uint32_t remove)
{
  Queue *q = thread_queue();
  int found = 0;
  pthread_mutex_lock(&q->lock);
  for (unsigned i = 0; i < q->count; i++) {
    MSG *m = &q->items[(q->head + i) % QUEUE_SIZE];
    if (!matches(m, hwnd, min, max))
      continue;
    *msg = *m;
    found = 1;
    if (remove & PM_REMOVE) {
      for (unsigned j = i; j > 0; j--)
        q->items[(q->head + j) % QUEUE_SIZE] = q->items[(q->head + j - 1) % QUEUE_SIZE];
      q->head = (q->head + 1) % QUEUE_SIZE;
      q->count--;
    }
    break;
  }
  pthread_mutex_unlock(&q->lock);
  return found;
}

int TranslateMessage(const MSG *msg)
{
  (void)msg;
  return 0;
}

intptr_t DispatchMessageW(const MSG *msg)
{
  (void)msg;
  return 0;
}

uint32_t MsgWaitForMultipleObjectsEx(uint32_t count, void **handles, uint32_t ms, uint32_t mask, uint32_t flags)
{
  (void)handles; (void)mask; (void)flags;
  Queue *q = thread_queue();
  struct timespec until;
  clock_gettime(CLOCK_MONOTONIC, &until);
  until.tv_sec += ms / 1000;
  until.tv_nsec += (long)(ms % 1000) * 1000000L;
  if (until.tv_nsec >= 1000000000L) {
    until.tv_sec++;
    until.tv_nsec -= 1000000000L;
  }
  int rc = 0;
  pthread_mutex_lock(&q->lock);
  while (q->count == 0 && rc != ETIMEDOUT)
    rc = ms == INFINITE ? pthread_cond_wait(&q->posted, &q->lock) : pthread_cond_timedwait(&q->posted, &q->lock, &until);
  uint32_t result = q->count ? WAIT_OBJECT_0 + count : WAIT_TIMEOUT;
  pthread_mutex_unlock(&q->lock);
  return result;
}

uint32_t MsgWaitForMultipleObjects(uint32_t count, void **handles, int waitAll, uint32_t ms, uint32_t mask)
{
  (void)waitAll;
  return MsgWaitForMultipleObjectsEx(count, handles, ms, mask, 0);
}

/* The window with the keyboard focus: there are no user32 windows here (Mono's Windows Forms keeps its own), so none. */
void *GetFocus(void)
{
  return NULL;
}

/* The caret blink interval in milliseconds: the Windows default, 530 (there is no desktop setting to read here). */
uint32_t GetCaretBlinkTime(void)
{
  return 530;
}
