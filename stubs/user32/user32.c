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
 * For the text control's canvas (024): GetCaretBlinkTime (the Windows default, 530 ms), and for its mouse messages
 * ClientToScreen/ScreenToClient and GetKeyState, read through X11 (see below; the stand-in opens no windows).
 * IsWindow asks the display whether the handle names a window there; GetForegroundWindow answers none, as GetFocus.
 * Hooks (027's WindowsHook: SetWindowsHookExW, UnhookWindowsHookEx, CallNextHookEx) are kept in a list; with no windows no
 * message reaches them, so only CallNextHookEx calls one.
 * MessageBoxW stands for the user at a screen this machine lacks: it writes the caption and the text to standard error
 * and answers with the default button.
 */
#include <dlfcn.h>
#include <errno.h>
#include <iconv.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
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

/*
 * The text control's mouse path: window handles here are Mono's Windows Forms handles, which are X11 windows on
 * the display Mono draws on. Points are translated and the keys and buttons read through a connection of this
 * stand-in's own to that display ($DISPLAY), with the X library loaded when first needed. Without a display or an
 * X library the calls fail (return 0) or report nothing held down.
 */
typedef unsigned long XWindow;
static struct {
  void *dpy;
  XWindow (*DefaultRootWindow)(void *);
  int (*TranslateCoordinates)(void *, XWindow, XWindow, int, int, int *, int *, XWindow *);
  int (*QueryKeymap)(void *, char *);
  unsigned char (*KeysymToKeycode)(void *, unsigned long);
  int (*QueryPointer)(void *, XWindow, XWindow *, XWindow *, int *, int *, int *, int *, unsigned int *);
} x11;
static pthread_once_t x11_once = PTHREAD_ONCE_INIT;
static pthread_mutex_t x11_lock = PTHREAD_MUTEX_INITIALIZER;

static void x11_open(void)
{
  void *lib = dlopen("libX11.so.6", RTLD_NOW);
  void *(*open_display)(const char *);
  if (!lib || !(open_display = (void *(*)(const char *))dlsym(lib, "XOpenDisplay")))
    return;
  x11.DefaultRootWindow = (XWindow (*)(void *))dlsym(lib, "XDefaultRootWindow");
  x11.TranslateCoordinates = (int (*)(void *, XWindow, XWindow, int, int, int *, int *, XWindow *))dlsym(lib, "XTranslateCoordinates");
  x11.QueryKeymap = (int (*)(void *, char *))dlsym(lib, "XQueryKeymap");
  x11.KeysymToKeycode = (unsigned char (*)(void *, unsigned long))dlsym(lib, "XKeysymToKeycode");
  x11.QueryPointer = (int (*)(void *, XWindow, XWindow *, XWindow *, int *, int *, int *, int *, unsigned int *))dlsym(lib, "XQueryPointer");
  if (x11.DefaultRootWindow && x11.TranslateCoordinates && x11.QueryKeymap && x11.KeysymToKeycode && x11.QueryPointer)
    x11.dpy = open_display(NULL);
}

/* Moves pt from the coordinates of window 'from' to those of window 'to' (0 means the screen); 0 when it cannot. */
static int translate(XWindow from, XWindow to, POINT *pt)
{
  int x, y, ok;
  XWindow child;
  pthread_once(&x11_once, x11_open);
  if (!x11.dpy || !pt)
    return 0;
  pthread_mutex_lock(&x11_lock);
  if (!from) from = x11.DefaultRootWindow(x11.dpy);
  if (!to) to = x11.DefaultRootWindow(x11.dpy);
  ok = x11.TranslateCoordinates(x11.dpy, from, to, pt->x, pt->y, &x, &y, &child);
  pthread_mutex_unlock(&x11_lock);
  if (!ok)
    return 0;
  pt->x = x;
  pt->y = y;
  return 1;
}

int ClientToScreen(void *hwnd, POINT *pt)
{
  return hwnd ? translate((XWindow)hwnd, 0, pt) : 0;
}

int ScreenToClient(void *hwnd, POINT *pt)
{
  return hwnd ? translate(0, (XWindow)hwnd, pt) : 0;
}

/* Whether a key or mouse button is down now: the high bit (a negative value) when it is, 0 otherwise. Mouse buttons
 * (VK_LBUTTON 1, VK_RBUTTON 2, VK_MBUTTON 4) from the pointer's state, VK_SHIFT, VK_CONTROL and VK_MENU (0x10-0x12)
 * from either of their keys in the keyboard map; other keys are reported up. */
int16_t GetKeyState(int vk)
{
  static const unsigned long keysyms[3][2] = { { 0xffe1, 0xffe2 }, { 0xffe3, 0xffe4 }, { 0xffe9, 0xffea } };
  int down = 0, i, rx, ry, wx, wy;
  unsigned int mask;
  XWindow root, child;
  char keys[32];
  pthread_once(&x11_once, x11_open);
  if (!x11.dpy)
    return 0;
  pthread_mutex_lock(&x11_lock);
  if (vk == 1 || vk == 2 || vk == 4) {
    if (x11.QueryPointer(x11.dpy, x11.DefaultRootWindow(x11.dpy), &root, &child, &rx, &ry, &wx, &wy, &mask))
      down = (mask & (vk == 1 ? 1u << 8 : vk == 2 ? 1u << 10 : 1u << 9)) != 0;
  } else if (vk >= 0x10 && vk <= 0x12 && x11.QueryKeymap(x11.dpy, keys)) {
    for (i = 0; i < 2; i++) {
      unsigned char code = x11.KeysymToKeycode(x11.dpy, keysyms[vk - 0x10][i]);
      if (code && (keys[code / 8] & (1 << (code % 8))))
        down = 1;
    }
  }
  pthread_mutex_unlock(&x11_lock);
  return down ? (int16_t)0x8000 : 0;
}

/* The foreground window: as with GetFocus, none (there are no user32 windows here). */
void *GetForegroundWindow(void)
{
  return NULL;
}

/* Whether the handle names a window on the display: asked through an XCB connection of the stand-in's own, whose
 * checked request hands the error for a missing window back to the caller (Xlib would report it to the process's
 * error handler, which Mono's Windows Forms sets). No display: there are no windows. */
static struct {
  void *connection;
  unsigned (*GetWindowAttributes)(void *, uint32_t);
  void *(*GetWindowAttributesReply)(void *, unsigned, void **);
} xcb;
static pthread_once_t xcb_once = PTHREAD_ONCE_INIT;

static void xcb_open(void)
{
  void *lib = dlopen("libxcb.so.1", RTLD_NOW);
  void *(*connect)(const char *, int *);
  int (*has_error)(void *);
  if (!lib || !(connect = (void *(*)(const char *, int *))dlsym(lib, "xcb_connect"))
      || !(has_error = (int (*)(void *))dlsym(lib, "xcb_connection_has_error")))
    return;
  xcb.GetWindowAttributes = (unsigned (*)(void *, uint32_t))dlsym(lib, "xcb_get_window_attributes");
  xcb.GetWindowAttributesReply = (void *(*)(void *, unsigned, void **))dlsym(lib, "xcb_get_window_attributes_reply");
  if (xcb.GetWindowAttributes && xcb.GetWindowAttributesReply && (xcb.connection = connect(NULL, NULL)) && has_error(xcb.connection))
    xcb.connection = NULL;
}

int IsWindow(void *hwnd)
{
  void *reply, *error = NULL;
  pthread_once(&xcb_once, xcb_open);
  if (!xcb.connection || !hwnd || (uintptr_t)hwnd > UINT32_MAX)
    return 0;
  reply = xcb.GetWindowAttributesReply(xcb.connection, xcb.GetWindowAttributes(xcb.connection, (uint32_t)(uintptr_t)hwnd), &error);
  free(error);
  free(reply);
  return reply != NULL;
}

/* Hooks, newest first as in Windows' chains; the handle is the hook's record. */
typedef int (*HookProc)(int, intptr_t, intptr_t);
typedef struct Hook { struct Hook *next; int type; HookProc proc; uint32_t thread; } Hook;
static Hook *hooks;
static pthread_mutex_t hooks_lock = PTHREAD_MUTEX_INITIALIZER;

void *SetWindowsHookExW(int type, HookProc proc, void *module, uint32_t thread)
{
  Hook *h = calloc(1, sizeof(Hook));
  (void)module;
  if (!h)
    return errno = 8 /* ERROR_NOT_ENOUGH_MEMORY */, NULL;
  h->type = type;
  h->proc = proc;
  h->thread = thread;
  pthread_mutex_lock(&hooks_lock);
  h->next = hooks;
  hooks = h;
  pthread_mutex_unlock(&hooks_lock);
  return h;
}

int UnhookWindowsHookEx(void *hhook)
{
  Hook **link, *h = NULL;
  pthread_mutex_lock(&hooks_lock);
  for (link = &hooks; *link; link = &(*link)->next)
    if (*link == hhook) {
      h = *link;
      *link = h->next;
      break;
    }
  pthread_mutex_unlock(&hooks_lock);
  free(h);
  return h ? 1 : (errno = 1404 /* ERROR_INVALID_HOOK_HANDLE */, 0);
}

/* Calls the next hook of the same kind and thread in the chain after hhk, and returns what it returns; 0 at the end. */
int CallNextHookEx(void *hhk, int code, intptr_t wParam, intptr_t lParam)
{
  Hook *h;
  HookProc next = NULL;
  pthread_mutex_lock(&hooks_lock);
  for (h = hooks; h && h != hhk; h = h->next)
    ;
  for (h = h ? h->next : NULL; h && !next; h = h->next)
    if (h->type == ((Hook *)hhk)->type && h->thread == ((Hook *)hhk)->thread)
      next = h->proc;
  pthread_mutex_unlock(&hooks_lock);
  return next ? next(code, wParam, lParam) : 0;
}

/* UTF-16 text to UTF-8 (malloc'ed). */
static char *utf8_of(const uint16_t *s)
{
  size_t n = 0, in_left, out_left;
  char *utf8, *in = (char *)s, *out;
  iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
  while (s && s[n])
    n++;
  in_left = n * 2;
  out_left = n * 3 + 1;
  utf8 = out = malloc(out_left);
  if (utf8 && cd != (iconv_t)-1)
    iconv(cd, &in, &in_left, &out, &out_left);
  if (cd != (iconv_t)-1)
    iconv_close(cd);
  if (utf8)
    *out = 0;
  return utf8;
}

/* Writes the caption and the text to standard error and returns the default button (MB_DEFBUTTON1..4, bits 8-11; the
 * first when it names none of the set's buttons). A button set (the low 4 bits) that Windows does not know fails with
 * ERROR_INVALID_MSGBOX_STYLE. */
int MessageBoxW(void *hwnd, const uint16_t *text, const uint16_t *caption, uint32_t type)
{
  static const int buttons[7][3] = {
    { 1 /* IDOK */ }, { 1, 2 /* IDCANCEL */ }, { 3 /* IDABORT */, 4 /* IDRETRY */, 5 /* IDIGNORE */ },
    { 6 /* IDYES */, 7 /* IDNO */, 2 }, { 6, 7 }, { 4, 2 }, { 2, 10 /* IDTRYAGAIN */, 11 /* IDCONTINUE */ } };
  unsigned set = type & 0xF, index = (type >> 8) & 0xF;
  char *text_utf8, *caption_utf8;
  (void)hwnd;
  if (set > 6)
    return errno = 1158, 0;
  text_utf8 = utf8_of(text);
  caption_utf8 = utf8_of(caption);
  fprintf(stderr, "%s\n%s\n", caption_utf8 ? caption_utf8 : "", text_utf8 ? text_utf8 : "");
  fflush(stderr);
  free(text_utf8);
  free(caption_utf8);
  return index < 3 && buttons[set][index] ? buttons[set][index] : buttons[set][0];
}

