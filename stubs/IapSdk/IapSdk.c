/*
 * Stand-in for the native pairing SDK behind IntelApplicationPairing, which cannot be had.
 * It exports only the entry points the control panel's jobs (IAPControlPanel) reach: the SDK instance, the
 * host and user enable flags, and listing, deleting and watching the stored pairings. It keeps
 * them in one text file, named by the environment variable IAP_STORE (default IapStore.txt in the
 * working directory), one tab-separated record a line:
 *
 *   host     1|0
 *   user     <SID>  1|0
 *   pairing  <id>  <SID>  <user name>  <device>  <application>  trusted|untrusted|denied
 *
 * A flag that is not stored is on. Other processes may change the file; a watch notices.
 * Built by .ci/run into stubs/IapSdk/bin/libIapSdk.so, which IntelApplicationPairing's project copies beside its assembly.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

/* The IapStatus values that this library returns. */
enum {
    NoError = 0,
    NoMemory = 3,
    BadParameter = 4,
    NotInitialized = 9,
    OutputBufferTooSmall = 43,
    PairingNotFound = 84,
    IapEnableFailure = 92,
    PairingDeleteFailure = 93,
    PairingWatchFailure = 94
};

/* Sizes as in Constants.cs: IapMaxUserNameLength, IapMaxInstanceNameLength, IapMaxPropertyValueLength. */
#define MAX_USER 1024
#define MAX_DEVICE 63
#define MAX_APP 1024

/* The record IapPairingEnumerate fills, laid out as IntelApplicationPairing's Pairing struct. */
typedef struct {
    int id;
    int trustStatus; /* 0 trusted, 1 untrusted, 2 denied */
    char userSid[MAX_USER + 1];
    char userName[MAX_USER + 1];
    char deviceName[MAX_DEVICE + 1];
    char applicationName[MAX_APP + 1];
} IapPairing;

typedef struct {
    char sid[MAX_USER + 1];
    int enabled;
} User;

typedef struct {
    int hostEnabled;
    User *users;
    int userCount;
    IapPairing *pairings;
    int pairingCount;
} Store;

static const char *trustNames[] = { "trusted", "untrusted", "denied" };
static pthread_mutex_t storeLock = PTHREAD_MUTEX_INITIALIZER;
static int initializeCount;

static const char *store_path(void)
{
    const char *path = getenv("IAP_STORE");
    return path != NULL && *path != '\0' ? path : "IapStore.txt";
}

static void copy_field(char *target, size_t size, const char *value)
{
    snprintf(target, size, "%s", value != NULL ? value : "");
}

static User *find_user(Store *store, const char *sid)
{
    for (int i = 0; i < store->userCount; i++) {
        if (strcmp(store->users[i].sid, sid) == 0) {
            return &store->users[i];
        }
    }
    return NULL;
}

/* Reads the store; a missing file is an empty store with pairing on. */
static int store_load(Store *store)
{
    char line[8 * MAX_USER];
    store->hostEnabled = 1;
    FILE *file = fopen(store_path(), "r");
    if (file == NULL) {
        return NoError;
    }
    while (fgets(line, sizeof line, file) != NULL) {
        char *fields[8];
        int count = 0;
        line[strcspn(line, "\r\n")] = '\0';
        for (char *field = line; count < 8; count++) {
            fields[count] = field;
            field = strchr(field, '\t');
            if (field == NULL) {
                count++;
                break;
            }
            *field++ = '\0';
        }
        if (count == 2 && strcmp(fields[0], "host") == 0) {
            store->hostEnabled = atoi(fields[1]) != 0;
        } else if (count == 3 && strcmp(fields[0], "user") == 0) {
            User *users = realloc(store->users, (store->userCount + 1) * sizeof *users);
            if (users == NULL) {
                fclose(file);
                return NoMemory;
            }
            store->users = users;
            copy_field(users[store->userCount].sid, sizeof users->sid, fields[1]);
            users[store->userCount++].enabled = atoi(fields[2]) != 0;
        } else if (count == 7 && strcmp(fields[0], "pairing") == 0) {
            IapPairing *pairings = realloc(store->pairings, (store->pairingCount + 1) * sizeof *pairings);
            if (pairings == NULL) {
                fclose(file);
                return NoMemory;
            }
            store->pairings = pairings;
            IapPairing *pairing = &pairings[store->pairingCount++];
            pairing->id = atoi(fields[1]);
            copy_field(pairing->userSid, sizeof pairing->userSid, fields[2]);
            copy_field(pairing->userName, sizeof pairing->userName, fields[3]);
            copy_field(pairing->deviceName, sizeof pairing->deviceName, fields[4]);
            copy_field(pairing->applicationName, sizeof pairing->applicationName, fields[5]);
            pairing->trustStatus = 0;
            for (int t = 0; t < 3; t++) {
                if (strcmp(fields[6], trustNames[t]) == 0) {
                    pairing->trustStatus = t;
                }
            }
        }
    }
    fclose(file);
    return NoError;
}

/* Writes the store back whole; returns 0 on success. */
static int store_save(const Store *store)
{
    FILE *file = fopen(store_path(), "w");
    if (file == NULL) {
        return -1;
    }
    fprintf(file, "host\t%d\n", store->hostEnabled);
    for (int i = 0; i < store->userCount; i++) {
        fprintf(file, "user\t%s\t%d\n", store->users[i].sid, store->users[i].enabled);
    }
    for (int i = 0; i < store->pairingCount; i++) {
        const IapPairing *p = &store->pairings[i];
        fprintf(file, "pairing\t%d\t%s\t%s\t%s\t%s\t%s\n", p->id, p->userSid, p->userName,
                p->deviceName, p->applicationName, trustNames[p->trustStatus]);
    }
    return fclose(file) == 0 ? 0 : -1;
}

/* Every call but the instance's own needs an initialized SDK; it holds the lock until store_close. */
static int store_open(Store *store)
{
    pthread_mutex_lock(&storeLock);
    memset(store, 0, sizeof *store);
    return initializeCount > 0 ? store_load(store) : NotInitialized;
}

static int store_close(Store *store, int status)
{
    free(store->users);
    free(store->pairings);
    pthread_mutex_unlock(&storeLock);
    return status;
}

EXPORT int IapInitialize(void)
{
    pthread_mutex_lock(&storeLock);
    initializeCount++;
    pthread_mutex_unlock(&storeLock);
    return NoError;
}

EXPORT int IapUninitialize(void)
{
    pthread_mutex_lock(&storeLock);
    int status = initializeCount > 0 ? NoError : NotInitialized;
    if (initializeCount > 0) {
        initializeCount--;
    }
    pthread_mutex_unlock(&storeLock);
    return status;
}

EXPORT int IapHostEnable(int enable)
{
    Store store;
    int status = store_open(&store);
    if (status == NoError) {
        store.hostEnabled = enable != 0;
        status = store_save(&store) == 0 ? NoError : IapEnableFailure;
    }
    return store_close(&store, status);
}

EXPORT int IapHostIsEnabled(int *isEnabled)
{
    if (isEnabled == NULL) {
        return BadParameter;
    }
    Store store;
    int status = store_open(&store);
    if (status == NoError) {
        *isEnabled = store.hostEnabled;
    }
    return store_close(&store, status);
}

EXPORT int IapUserEnable(int enable, const char *userSid)
{
    if (userSid == NULL) {
        return BadParameter;
    }
    Store store;
    int status = store_open(&store);
    if (status != NoError) {
        return store_close(&store, status);
    }
    User *user = find_user(&store, userSid);
    if (user == NULL) {
        User *users = realloc(store.users, (store.userCount + 1) * sizeof *users);
        if (users == NULL) {
            return store_close(&store, NoMemory);
        }
        store.users = users;
        user = &users[store.userCount++];
        copy_field(user->sid, sizeof user->sid, userSid);
    }
    user->enabled = enable != 0;
    status = store_save(&store) == 0 ? NoError : IapEnableFailure;
    return store_close(&store, status);
}

EXPORT int IapUserIsEnabled(int *isEnabled, const char *userSid)
{
    if (isEnabled == NULL || userSid == NULL) {
        return BadParameter;
    }
    Store store;
    int status = store_open(&store);
    if (status == NoError) {
        User *user = find_user(&store, userSid);
        *isEnabled = user == NULL || user->enabled;
    }
    return store_close(&store, status);
}

static int has_id(const IapPairing *pairing, const void *id)
{
    return pairing->id == *(const int *)id;
}

static int has_user(const IapPairing *pairing, const void *userSid)
{
    return strcmp(pairing->userSid, userSid) == 0;
}

/* Lists the pairings of userSid, or of all users when it is NULL. With no array, or one too
 * small, count is set to the number there are. */
EXPORT int IapPairingEnumerate(const char *userSid, IapPairing *pairings, int *count)
{
    if (count == NULL) {
        return BadParameter;
    }
    Store store;
    int status = store_open(&store);
    if (status != NoError) {
        return store_close(&store, status);
    }
    int found = 0;
    for (int i = 0; i < store.pairingCount; i++) {
        if (userSid == NULL || has_user(&store.pairings[i], userSid)) {
            if (pairings != NULL && found < *count) {
                pairings[found] = store.pairings[i];
            }
            found++;
        }
    }
    if (pairings != NULL && found > *count) {
        status = OutputBufferTooSmall;
    }
    *count = found;
    return store_close(&store, status);
}

/* Deletes the pairings that match the key; where none does, the status is noneStatus. */
static int delete_pairings(int (*matches)(const IapPairing *, const void *), const void *key, int noneStatus)
{
    Store store;
    int status = store_open(&store);
    if (status != NoError) {
        return store_close(&store, status);
    }
    int kept = 0;
    for (int i = 0; i < store.pairingCount; i++) {
        if (!matches(&store.pairings[i], key)) {
            store.pairings[kept++] = store.pairings[i];
        }
    }
    if (kept == store.pairingCount) {
        status = noneStatus;
    } else {
        store.pairingCount = kept;
        status = store_save(&store) == 0 ? NoError : PairingDeleteFailure;
    }
    return store_close(&store, status);
}

EXPORT int IapPairingDelete(int pairingId)
{
    return delete_pairings(has_id, &pairingId, PairingNotFound);
}

/* Deletes every pairing of the user; a user without any is not an error. */
EXPORT int IapUserPairingsDelete(const char *userSid)
{
    if (userSid == NULL) {
        return BadParameter;
    }
    return delete_pairings(has_user, userSid, NoError);
}

/* A watch: a thread that looks at the store file every 100 ms and calls back when it changed. */
typedef void (*OnPairingsChanged)(void *context);

typedef struct {
    OnPairingsChanged onChanged;
    void *context;
    char path[4096];
    struct stat last;
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t stopped;
    int stop;
} Watch;

static void file_stamp(const char *path, struct stat *stamp)
{
    if (stat(path, stamp) != 0) {
        memset(stamp, 0, sizeof *stamp);
    }
}

static void *watch_run(void *argument)
{
    Watch *watch = argument;
    struct stat now;
    pthread_mutex_lock(&watch->lock);
    while (!watch->stop) {
        struct timespec until;
        clock_gettime(CLOCK_REALTIME, &until);
        until.tv_nsec += 100 * 1000 * 1000;
        if (until.tv_nsec >= 1000 * 1000 * 1000) {
            until.tv_sec++;
            until.tv_nsec -= 1000 * 1000 * 1000;
        }
        pthread_cond_timedwait(&watch->stopped, &watch->lock, &until);
        if (watch->stop) {
            break;
        }
        file_stamp(watch->path, &now);
        struct stat *last = &watch->last;
        if (now.st_ino != last->st_ino || now.st_size != last->st_size
            || now.st_mtim.tv_sec != last->st_mtim.tv_sec || now.st_mtim.tv_nsec != last->st_mtim.tv_nsec) {
            *last = now;
            pthread_mutex_unlock(&watch->lock);
            watch->onChanged(watch->context);
            pthread_mutex_lock(&watch->lock);
        }
    }
    pthread_mutex_unlock(&watch->lock);
    return NULL;
}

EXPORT int IapPairingWatch(OnPairingsChanged onChanged, void *context, void **subscription)
{
    if (onChanged == NULL || subscription == NULL) {
        return BadParameter;
    }
    pthread_mutex_lock(&storeLock);
    int status = initializeCount > 0 ? NoError : NotInitialized;
    pthread_mutex_unlock(&storeLock);
    if (status != NoError) {
        return status;
    }
    Watch *watch = calloc(1, sizeof *watch);
    if (watch == NULL) {
        return NoMemory;
    }
    watch->onChanged = onChanged;
    watch->context = context;
    copy_field(watch->path, sizeof watch->path, store_path());
    /* Taken before the call returns, so that a change made right after it is seen. */
    file_stamp(watch->path, &watch->last);
    pthread_mutex_init(&watch->lock, NULL);
    pthread_cond_init(&watch->stopped, NULL);
    if (pthread_create(&watch->thread, NULL, watch_run, watch) != 0) {
        free(watch);
        return PairingWatchFailure;
    }
    *subscription = watch;
    return NoError;
}

EXPORT int IapPairingUnwatch(void *subscription)
{
    Watch *watch = subscription;
    if (watch == NULL) {
        return BadParameter;
    }
    pthread_mutex_lock(&watch->lock);
    watch->stop = 1;
    pthread_cond_signal(&watch->stopped);
    pthread_mutex_unlock(&watch->lock);
    pthread_join(watch->thread, NULL);
    pthread_mutex_destroy(&watch->lock);
    pthread_cond_destroy(&watch->stopped);
    free(watch);
    return NoError;
}
