/*
 * Stand-in for the native licence engine "hardbound_door", which cannot be had.
 * It carries the four functions OfflineKeyDoor calls, with the signatures its DllImports declare.
 * It opens a store (a handle for the product and data folder), always reports locked, and refuses
 * every key, so the trial stays in force. It writes nothing.
 * Built by tests/ZenriTra.Tests/ZenriTra.Tests.csproj with the machine's C compiler into
 * libhardbound_door.so beside the test assembly.
 */
#include <stdlib.h>

struct hbd_store { int locked; };

/* Opens the install's store; the product and data folder are NUL-terminated UTF-8. Zero on failure. */
void *hbd_offline_open(const char *product, const char *data_dir)
{
    struct hbd_store *s;
    if (product == NULL || data_dir == NULL) return NULL;
    s = malloc(sizeof *s);
    if (s != NULL) s->locked = 1;
    return s;
}

void hbd_offline_close(void *h)
{
    free(h);
}

/* -1 error, 0 locked, 1 unlocked, 2 lapsed: always locked. */
int hbd_offline_state(void *h)
{
    return h == NULL ? -1 : 0;
}

/* 1 unlocked, 0 refused, -1 error, -11 the machine could not be proved: every key is refused. */
int hbd_offline_unlock(void *h, const char *key)
{
    (void)key;
    return h == NULL ? -1 : 0;
}
