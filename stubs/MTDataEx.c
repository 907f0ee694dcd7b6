/* Stand-in for MTDataEx.dll, the data bridge between MetaTrader terminals and LMAX Exporter.
 * Its state lives in POSIX shared memory (named by MTDATAEX_SHM, default /MTDataEx), so that
 * terminals and the program, which are separate processes, share it. Every call holds a thread
 * lock and an flock on that memory, so calls are serialized across threads and processes.
 * Tables that fill up reuse their oldest entry. */
#include <fcntl.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <unistd.h>

#define SYM 16
#define MAX 512

/* What GetData fills for a terminal, and what GetReply fills. */
typedef struct { char Symbol[SYM]; int Day, Month, Year, Hour, Min, Sec; double Ask, Bid; int Message; } Record;
typedef struct { int TransReply; double ReplyParam; } Reply;

/* Each entry starts with its sequence number; 0 is a free entry. */
struct relation { long seq; int system, account; char symbol[SYM]; };
struct command { long seq; int system, trans, account, type; char symbol[SYM]; };
struct reply { long seq; int system, trans, account; Reply r; };
struct record { long seq; int system; Record r; };
struct shared {
    long seq;
    struct relation rel[MAX];
    struct command cmd[MAX];
    struct reply rep[MAX];
    struct record rec[MAX];
};

static struct shared *S;
static int fd = -1;
static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;

static int lock(void)
{
    pthread_mutex_lock(&mutex);
    if (!S) {
        const char *name = getenv("MTDATAEX_SHM") ? getenv("MTDATAEX_SHM") : "/MTDataEx";
        void *p = MAP_FAILED;
        fd = shm_open(name, O_RDWR | O_CREAT, 0666);
        if (fd >= 0 && ftruncate(fd, sizeof *S) == 0)
            p = mmap(NULL, sizeof *S, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
        if (p == MAP_FAILED) {
            pthread_mutex_unlock(&mutex);
            return 0;
        }
        S = p;
    }
    flock(fd, LOCK_EX);
    return 1;
}

static int unlock(int result)
{
    flock(fd, LOCK_UN);
    pthread_mutex_unlock(&mutex);
    return result;
}

/* A free entry of a table, else its oldest, numbered as the newest. */
static void *take(void *table, size_t size)
{
    char *best = table;
    for (int i = 1; i < MAX; i++)
        if (*(long *)((char *)table + i * size) < *(long *)best)
            best = (char *)table + i * size;
    memset(best, 0, size);
    *(long *)best = ++S->seq;
    return best;
}

static void copy(char *to, const char *from)
{
    strncpy(to, from ? from : "", SYM - 1);
    to[SYM - 1] = 0;
}

/* Whether r is a terminal's wish for symbol on account (only SystemID's when it is 0 or more). */
static int wants(const struct relation *r, int system, int account, const char *symbol)
{
    return r->seq && (system < 0 || r->system == system) && r->account == account && strncmp(r->symbol, symbol, SYM - 1) == 0;
}

static struct relation *relation(int system, int account, const char *symbol)
{
    for (int i = 0; i < MAX; i++)
        if (wants(&S->rel[i], system, account, symbol))
            return &S->rel[i];
    return NULL;
}

static struct command *command(int account)
{
    struct command *best = NULL;
    for (int i = 0; i < MAX; i++)
        if (S->cmd[i].seq && S->cmd[i].account == account && (!best || S->cmd[i].seq < best->seq))
            best = &S->cmd[i];
    return best;
}

int SetRelation(int SystemID, int Account, const char *Symbol)
{
    if (!lock())
        return 0;
    if (!relation(SystemID, Account, Symbol)) {
        struct relation *r = take(S->rel, sizeof *r);
        r->system = SystemID;
        r->account = Account;
        copy(r->symbol, Symbol);
    }
    return unlock(1);
}

int DeleteRelation(int SystemID, int Account, const char *Symbol)
{
    if (!lock())
        return 0;
    struct relation *r = relation(SystemID, Account, Symbol);
    if (r)
        r->seq = 0;
    return unlock(r != NULL);
}

/* The distinct symbols wanted on Account, comma-separated, in a buffer of 1000 characters. */
int GetSymbolList(int Account, char *SymbolList)
{
    int count = 0, length = 0;
    SymbolList[0] = 0;
    if (!lock())
        return 0;
    for (int i = 0; i < MAX; i++) {
        struct relation *r = &S->rel[i];
        if (!r->seq || r->account != Account || relation(-1, Account, r->symbol) != r)
            continue;
        if (length + (int)strlen(r->symbol) + 2 > 1000)
            break;
        if (count++)
            strcat(SymbolList, ",");
        length = strlen(strcat(SymbolList, r->symbol));
    }
    return unlock(count);
}

int GetSymbolSubscribersCount(int Account, const char *Symbol)
{
    int count = 0;
    if (!lock())
        return 0;
    for (int i = 0; i < MAX; i++)
        if (wants(&S->rel[i], -1, Account, Symbol))
            count++;
    return unlock(count);
}

int SetCommand(int SystemID, int TransID, int Account, const char *Symbol, int Type, double Volume, double Price, double Slippage, double TakeProfit, double StopLoss)
{
    if (!lock())
        return 0;
    struct command *c = take(S->cmd, sizeof *c);
    c->system = SystemID;
    c->trans = TransID;
    c->account = Account;
    c->type = Type;
    copy(c->symbol, Symbol);
    return unlock(1);
}

/* The oldest command queued for Account: its TransID, or 0 when none is queued. */
int GetCommand(int Account)
{
    if (!lock())
        return 0;
    struct command *c = command(Account);
    return unlock(c ? c->trans : 0);
}

int GetCommandSystemID(int Account)
{
    if (!lock())
        return 0;
    struct command *c = command(Account);
    return unlock(c ? c->system : 0);
}

int GetCommandType(int Account)
{
    if (!lock())
        return 0;
    struct command *c = command(Account);
    return unlock(c ? c->type : 0);
}

int GetCommandSymbol(int Account, char *Symbol)
{
    if (!lock())
        return 0;
    struct command *c = command(Account);
    copy(Symbol, c ? c->symbol : "");
    return unlock(c != NULL);
}

int NextCommand(int Account)
{
    if (!lock())
        return 0;
    struct command *c = command(Account);
    if (c)
        c->seq = 0;
    return unlock(c != NULL);
}

int SetReply(int SystemID, int TransID, int Account, int TransReply, double ReplyParam)
{
    if (!lock())
        return 0;
    struct reply *r = take(S->rep, sizeof *r);
    r->system = SystemID;
    r->trans = TransID;
    r->account = Account;
    r->r.TransReply = TransReply;
    r->r.ReplyParam = ReplyParam;
    return unlock(1);
}

int GetReply(int SystemID, int TransID, int Account, Reply *Record)
{
    if (!lock())
        return 0;
    for (int i = 0; i < MAX; i++) {
        struct reply *r = &S->rep[i];
        if (r->seq && r->system == SystemID && r->trans == TransID && r->account == Account) {
            *Record = r->r;
            r->seq = 0;
            return unlock(1);
        }
    }
    return unlock(0);
}

/* Hands a record to each terminal that wants Symbol on Account (only to SystemID when it is
 * 0 or more): the number of terminals, or -3 when none wants it. */
static int put(int SystemID, int Account, const char *Symbol, int vDay, int vMonth, int vYear, int vHour, int vMin, int vSec, double vAsk, double vBid, int vMessage)
{
    int count = 0;
    if (!lock())
        return -3;
    for (int i = 0; i < MAX; i++) {
        if (!wants(&S->rel[i], SystemID, Account, Symbol))
            continue;
        struct record *d = take(S->rec, sizeof *d);
        d->system = S->rel[i].system;
        d->r = (Record){ "", vDay, vMonth, vYear, vHour, vMin, vSec, vAsk, vBid, vMessage };
        copy(d->r.Symbol, Symbol);
        count++;
    }
    return unlock(count ? count : -3);
}

int SetData(int Account, const char *Symbol, int vDay, int vMonth, int vYear, int vHour, int vMin, int vSec, double vAsk, double vBid, int vMessage)
{
    return put(-1, Account, Symbol, vDay, vMonth, vYear, vHour, vMin, vSec, vAsk, vBid, vMessage);
}

int SetDataForSystem(int SystemID, int Account, const char *Symbol, int vDay, int vMonth, int vYear, int vHour, int vMin, int vSec, double vAsk, double vBid, int vMessage)
{
    return put(SystemID, Account, Symbol, vDay, vMonth, vYear, vHour, vMin, vSec, vAsk, vBid, vMessage);
}

/* A terminal takes its records in the order they came: 1 and the oldest, or 0 when none. */
int GetData(int SystemID, Record *Record)
{
    struct record *best = NULL;
    if (!lock())
        return 0;
    for (int i = 0; i < MAX; i++)
        if (S->rec[i].seq && S->rec[i].system == SystemID && (!best || S->rec[i].seq < best->seq))
            best = &S->rec[i];
    if (best) {
        *Record = best->r;
        best->seq = 0;
    }
    return unlock(best != NULL);
}

/* Neither the program nor the terminal stand-in calls these: they exist so that binding succeeds. */
int SetHandle(int SystemID, void *hWnd) { return 0; }
double GetCommandVolume(int Account) { return 0; }
double GetCommandPrice(int Account) { return 0; }
double GetCommandSlippage(int Account) { return 0; }
double GetCommandTakeProfit(int Account) { return 0; }
double GetCommandStopLoss(int Account) { return 0; }
int GetCommandVolumeInt(int Account) { return 0; }
int GetCommandPriceInt(int Account) { return 0; }
int GetCommandSlippageInt(int Account) { return 0; }
int GetCommandTakeProfitInt(int Account) { return 0; }
int GetCommandStopLossInt(int Account) { return 0; }
int SetPosition(int SystemID, int Account, const char *Symbol, double Volume) { return 0; }
int GetPosition(int SystemID, void *Record) { return 0; }
