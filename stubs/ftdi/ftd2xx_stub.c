/*
 * STAND-IN, not the FTDI D2XX driver: exports the ftd2xx functions that Dravario.FTDI calls and
 * stands for the PhotonPix boards behind them, so the project's own P/Invoke code runs here.
 *
 * Boards are files in the folder named by FTDI_STUB_DIR, read again at each enumeration. A file
 * "PhotonPix B431-A234" is one FT4222 board with four interfaces described "PhotonPix B431-A234 A"
 * to "... D" at consecutive location ids, kept while the file exists. Removing the file unplugs the
 * board (calls on its handles fail; closing them still succeeds); creating it plugs a new one in.
 * The board's file containing the word "alarm" raises its alarm input (GPIO port 3). What reached
 * the board (its DAC codes and photocathode output) is written to "<board file>.state".
 * FT_Write and FT_Read loop the bytes back on an interface; FT_Read waits up to the read timeout set
 * by FT_SetTimeouts for the bytes asked for, then returns what there is.
 */
#include "ftdi_stub.h"

#include <dirent.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_BOARDS 64
#define STATE_SUFFIX ".state"

struct board {
	char name[48];
	char path[4096];
	ino_t inode;
	uint32_t location;
	int plugged;
	int dac[3];      /* high voltage, zero cross, threshold: interfaces A, B, C */
	int gpio[4];
};

struct stub_handle {
	struct board *board;
	int interface;
	unsigned char *loop;
	size_t loop_length;
	uint32_t read_ms;
	struct stub_handle *next;
};

/* The list node of FT_GetDeviceInfoList. */
struct node {
	uint32_t flags, type, id, location;
	char serial[16];
	char description[64];
	void *handle;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t bytes_written = PTHREAD_COND_INITIALIZER;
static struct board boards[MAX_BOARDS];
static int board_count;
static uint32_t next_location = 0x1011;
static struct stub_handle *handles;
static struct node list[MAX_BOARDS * 4];
static uint32_t list_count;

/* A board stays plugged while its file is in the FTDI_STUB_DIR folder, the same file. */
static int board_present(struct board *b)
{
	struct stat st;
	const char *dir = getenv("FTDI_STUB_DIR");
	size_t n = dir ? strlen(dir) : 0;
	if (b->plugged && (!dir || strncmp(b->path, dir, n) != 0 || b->path[n] != '/'
			|| stat(b->path, &st) != 0 || st.st_ino != b->inode))
		b->plugged = 0;
	return b->plugged;
}

static int ends_with(const char *s, const char *suffix)
{
	size_t a = strlen(s), b = strlen(suffix);
	return a >= b && strcmp(s + a - b, suffix) == 0;
}

/* Reads the folder: known files keep their board, new files plug in new boards. */
static void scan_boards(void)
{
	for (int i = 0; i < board_count; i++)
		board_present(&boards[i]);

	const char *dir = getenv("FTDI_STUB_DIR");
	DIR *d = dir ? opendir(dir) : NULL;
	if (!d)
		return;
	struct dirent *e;
	while ((e = readdir(d)) != NULL) {
		char path[4096];
		struct stat st;
		snprintf(path, sizeof(path), "%s/%s", dir, e->d_name);
		if (e->d_name[0] == '.' || ends_with(e->d_name, STATE_SUFFIX) || strlen(e->d_name) >= 46
			|| stat(path, &st) != 0 || !S_ISREG(st.st_mode))
			continue;
		int known = 0;
		for (int i = 0; i < board_count; i++)
			if (boards[i].plugged && boards[i].inode == st.st_ino && strcmp(boards[i].path, path) == 0)
				known = 1;
		if (known)
			continue;

		/* Reuse the slot of an unplugged board whose handles are all closed. */
		struct board *b = NULL;
		for (int i = 0; i < board_count && !b; i++) {
			int used = 0;
			for (struct stub_handle *h = handles; h; h = h->next)
				used |= h->board == &boards[i];
			if (!boards[i].plugged && !used)
				b = &boards[i];
		}
		if (!b && board_count < MAX_BOARDS)
			b = &boards[board_count++];
		if (!b)
			break;
		memset(b, 0, sizeof(*b));
		snprintf(b->name, sizeof(b->name), "%s", e->d_name);
		snprintf(b->path, sizeof(b->path), "%s", path);
		b->inode = st.st_ino;
		b->location = next_location;
		b->plugged = 1;
		next_location += 0x10;
	}
	closedir(d);
}

static struct stub_handle *find_open(struct board *b, int interface)
{
	for (struct stub_handle *h = handles; h; h = h->next)
		if (h->board == b && h->interface == interface)
			return h;
	return NULL;
}

static int valid(struct stub_handle *h)
{
	for (struct stub_handle *x = handles; x; x = x->next)
		if (x == h)
			return 1;
	return 0;
}

static void write_state(struct board *b)
{
	char path[4200];
	snprintf(path, sizeof(path), "%s%s", b->path, STATE_SUFFIX);
	FILE *f = fopen(path, "w");
	if (!f)
		return;
	fprintf(f, "high_voltage %d\nzero_cross %d\nthreshold %d\nphotocathode %d\n",
		b->dac[0], b->dac[1], b->dac[2], b->gpio[2]);
	fclose(f);
}

int stub_enter(struct stub_handle *h)
{
	pthread_mutex_lock(&lock);
	int status = !valid(h) ? FT_INVALID_HANDLE : !board_present(h->board) ? FT_IO_ERROR : FT_OK;
	if (status != FT_OK)
		pthread_mutex_unlock(&lock);
	return status;
}

void stub_leave(void)
{
	pthread_mutex_unlock(&lock);
}

void stub_set_dac(struct stub_handle *h, int code)
{
	if (h->interface < 3) {
		h->board->dac[h->interface] = code;
		write_state(h->board);
	}
}

void stub_set_gpio(struct stub_handle *h, int port, int value)
{
	h->board->gpio[port & 3] = value;
	write_state(h->board);
}

int stub_get_gpio(struct stub_handle *h, int port)
{
	if (port != 3)
		return h->board->gpio[port & 3];
	FILE *f = fopen(h->board->path, "r");
	char text[4096];
	size_t n = f ? fread(text, 1, sizeof(text) - 1, f) : 0;
	if (f)
		fclose(f);
	text[n] = 0;
	return strstr(text, "alarm") != NULL;
}

EXPORT uint32_t FT_CreateDeviceInfoList(uint32_t *count)
{
	pthread_mutex_lock(&lock);
	scan_boards();
	list_count = 0;
	for (int i = 0; i < board_count; i++) {
		struct board *b = &boards[i];
		if (!b->plugged)
			continue;
		for (int k = 0; k < 4; k++) {
			struct node *n = &list[list_count++];
			struct stub_handle *h = find_open(b, k);
			memset(n, 0, sizeof(*n));
			n->flags = (h ? 1 : 0) | 2; /* open, high speed */
			n->type = 10;               /* FT4222H mode 0 */
			n->id = 0x0403601C;
			n->location = b->location + (uint32_t)k;
			snprintf(n->serial, sizeof(n->serial), "ST%04X%c", b->location, 'A' + k);
			snprintf(n->description, sizeof(n->description), "%.47s %c", b->name, 'A' + k);
			n->handle = h;
		}
	}
	*count = list_count;
	pthread_mutex_unlock(&lock);
	return FT_OK;
}

EXPORT uint32_t FT_GetDeviceInfoList(struct node *dest, uint32_t *count)
{
	pthread_mutex_lock(&lock);
	uint32_t n = *count < list_count ? *count : list_count;
	memcpy(dest, list, n * sizeof(struct node));
	*count = n;
	pthread_mutex_unlock(&lock);
	return FT_OK;
}

static uint32_t open_location(uint32_t location, void **handle)
{
	*handle = NULL;
	pthread_mutex_lock(&lock);
	uint32_t status = FT_DEVICE_NOT_FOUND;
	for (int i = 0; i < board_count; i++) {
		struct board *b = &boards[i];
		int k = (int)(location - b->location);
		if (!board_present(b) || k < 0 || k > 3)
			continue;
		if (find_open(b, k)) {
			status = FT_DEVICE_NOT_OPENED;
			break;
		}
		struct stub_handle *h = calloc(1, sizeof(*h));
		h->board = b;
		h->interface = k;
		h->next = handles;
		handles = h;
		*handle = h;
		status = FT_OK;
		break;
	}
	pthread_mutex_unlock(&lock);
	return status;
}

/* Like the driver, opening by index enumerates first. */
EXPORT uint32_t FT_Open(int index, void **handle)
{
	uint32_t count;
	FT_CreateDeviceInfoList(&count);
	if (index < 0 || (uint32_t)index >= list_count) {
		*handle = NULL;
		return FT_DEVICE_NOT_FOUND;
	}
	return open_location(list[index].location, handle);
}

/* Only FT_OPEN_BY_LOCATION (4) is used by the project. */
EXPORT uint32_t FT_OpenEx(void *arg, int how, void **handle)
{
	if (how != 4) {
		*handle = NULL;
		return FT_INVALID_PARAMETER;
	}
	return open_location((uint32_t)(uintptr_t)arg, handle);
}

EXPORT uint32_t FT_GetDeviceInfo(struct stub_handle *h, uint32_t *type, uint32_t *id, char *serial,
	char *description, void *dummy)
{
	(void)dummy;
	uint32_t status = stub_enter(h);
	if (status != FT_OK)
		return status;
	*type = 10;
	*id = 0x0403601C;
	snprintf(serial, 16, "ST%04X%c", h->board->location, 'A' + h->interface);
	snprintf(description, 64, "%.47s %c", h->board->name, 'A' + h->interface);
	stub_leave();
	return FT_OK;
}

EXPORT uint32_t FT_Close(struct stub_handle *h)
{
	pthread_mutex_lock(&lock);
	struct stub_handle **p = &handles;
	while (*p && *p != h)
		p = &(*p)->next;
	uint32_t status = FT_INVALID_HANDLE;
	if (*p) {
		*p = h->next;
		free(h->loop);
		free(h);
		status = FT_OK;
	}
	pthread_mutex_unlock(&lock);
	return status;
}

EXPORT uint32_t FT_SetTimeouts(struct stub_handle *h, uint32_t read_ms, uint32_t write_ms)
{
	(void)write_ms;
	uint32_t status = stub_enter(h);
	if (status == FT_OK) {
		h->read_ms = read_ms;
		stub_leave();
	}
	return status;
}

EXPORT uint32_t FT_Write(struct stub_handle *h, const unsigned char *buffer, uint32_t count, uint32_t *written)
{
	uint32_t status = stub_enter(h);
	if (status != FT_OK)
		return status;
	h->loop = realloc(h->loop, h->loop_length + count);
	memcpy(h->loop + h->loop_length, buffer, count);
	h->loop_length += count;
	*written = count;
	pthread_cond_broadcast(&bytes_written);
	stub_leave();
	return FT_OK;
}

EXPORT uint32_t FT_Read(struct stub_handle *h, unsigned char *buffer, uint32_t count, uint32_t *read)
{
	uint32_t status = stub_enter(h);
	if (status != FT_OK)
		return status;
	struct timespec end;
	clock_gettime(CLOCK_REALTIME, &end);
	long ns = end.tv_nsec + h->read_ms % 1000 * 1000000L;
	end.tv_sec += h->read_ms / 1000 + ns / 1000000000L;
	end.tv_nsec = ns % 1000000000L;
	while (h->loop_length < count && pthread_cond_timedwait(&bytes_written, &lock, &end) == 0)
		;
	size_t n = count < h->loop_length ? count : h->loop_length;
	memcpy(buffer, h->loop, n);
	memmove(h->loop, h->loop + n, h->loop_length - n);
	h->loop_length -= n;
	*read = (uint32_t)n;
	stub_leave();
	return FT_OK;
}
