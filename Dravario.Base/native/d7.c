/*
 * Dravario.Base.Native: D7 data files, backend "seven".
 *
 * The file is an 8-byte header ("D7SEVEN" and version 1) followed by records, each a tag byte,
 * an 8-byte payload length and the payload (numbers in the host's byte order):
 *   'D' create dataset: int32 type id, int32 width, int32 height, then the name;
 *   'A' append:         uint32 dataset index (in creation order), then whole items;
 *   'T' attribute:      uint32 name length, the name, then the value (a later one replaces it).
 * Opening scans the records into an index of chunks; a record cut short (a writer that stopped
 * without closing) fails the open unless the options ask to "recover", which keeps what precedes it.
 */
#include "status.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static const char MAGIC[8] = {'D', '7', 'S', 'E', 'V', 'E', 'N', 1};

struct chunk {
	int64_t first_item, items, offset;
};

struct dataset {
	char *name;
	int tid, width, height;
	int64_t item_bytes, items;
	struct chunk *chunks;
	size_t nchunks, capchunks;
};

struct attribute {
	char *name, *value;
};

struct d7file {
	FILE *f;
	int read_only;
	struct dataset *ds;
	size_t nds, capds;
	struct attribute *attrs;
	size_t nattrs, capattrs;
};

/* Matches the D7Info struct of D7/D7Info.cs. */
struct d7_info {
	int attr_count;
	char *attr_names;
	char *attr_values;
	int ds_count;
	char *ds_names;
	int *ds_types;
	int64_t *ds_sizes;
	int *ranks;
};

static int type_size(int tid)
{
	static const int sizes[] = {1, 2, 4, 8, 1, 2, 4, 8, 4, 8};
	return tid >= 0 && tid < 10 ? sizes[tid] : 0;
}

static void *grow(void *array, size_t *cap, size_t count, size_t item)
{
	if (count < *cap)
		return array;
	*cap = *cap ? *cap * 2 : 8;
	return realloc(array, *cap * item);
}

static char *copy_string(const char *s, size_t length)
{
	char *r = malloc(length + 1);
	memcpy(r, s, length);
	r[length] = 0;
	return r;
}

static struct dataset *find_dataset(struct d7file *file, const char *name)
{
	for (size_t i = 0; i < file->nds; i++)
		if (strcmp(file->ds[i].name, name) == 0)
			return &file->ds[i];
	return NULL;
}

static void add_dataset(struct d7file *file, const char *name, size_t length, int tid, int width, int height)
{
	file->ds = grow(file->ds, &file->capds, file->nds, sizeof(struct dataset));
	struct dataset *ds = &file->ds[file->nds++];
	memset(ds, 0, sizeof(*ds));
	ds->name = copy_string(name, length);
	ds->tid = tid;
	ds->width = width;
	ds->height = height;
	ds->item_bytes = (int64_t)type_size(tid) * (width > 0 ? width : 1) * (height > 0 ? height : 1);
}

static void add_chunk(struct dataset *ds, int64_t items, int64_t offset)
{
	ds->chunks = grow(ds->chunks, &ds->capchunks, ds->nchunks, sizeof(struct chunk));
	ds->chunks[ds->nchunks++] = (struct chunk){ds->items, items, offset};
	ds->items += items;
}

static void set_attribute(struct d7file *file, const char *name, size_t name_length, const char *value, size_t value_length)
{
	for (size_t i = 0; i < file->nattrs; i++) {
		struct attribute *a = &file->attrs[i];
		if (strlen(a->name) == name_length && memcmp(a->name, name, name_length) == 0) {
			free(a->value);
			a->value = copy_string(value, value_length);
			return;
		}
	}
	file->attrs = grow(file->attrs, &file->capattrs, file->nattrs, sizeof(struct attribute));
	file->attrs[file->nattrs++] = (struct attribute){copy_string(name, name_length), copy_string(value, value_length)};
}

static void free_file(struct d7file *file)
{
	if (file->f)
		fclose(file->f);
	for (size_t i = 0; i < file->nds; i++) {
		free(file->ds[i].name);
		free(file->ds[i].chunks);
	}
	for (size_t i = 0; i < file->nattrs; i++) {
		free(file->attrs[i].name);
		free(file->attrs[i].value);
	}
	free(file->ds);
	free(file->attrs);
	free(file);
}

static status_t write_record(struct d7file *file, char tag, const void *head, size_t head_length,
	const void *body, size_t body_length)
{
	uint64_t length = head_length + body_length;
	if (fwrite(&tag, 1, 1, file->f) != 1 || fwrite(&length, 8, 1, file->f) != 1
		|| (head_length && fwrite(head, head_length, 1, file->f) != 1)
		|| (body_length && fwrite(body, body_length, 1, file->f) != 1))
		return status_errno("d7 write");
	return NULL;
}

/* Reads the records into the index. */
static status_t scan(struct d7file *file, int recover)
{
	char magic[8];
	if (fread(magic, 1, 8, file->f) != 8 || memcmp(magic, MAGIC, 8) != 0)
		return status_new(ST_INVALID_FORMAT, "not a d7 file");

	struct stat st;
	fstat(fileno(file->f), &st);
	int64_t offset = 8, size = st.st_size;
	char *payload = NULL;
	status_t status = NULL;

	while (offset < size) {
		char tag;
		uint64_t length;
		if (offset + 9 > size || fread(&tag, 1, 1, file->f) != 1 || fread(&length, 8, 1, file->f) != 1
			|| length > (uint64_t)(size - offset - 9)) {
			if (!recover)
				status = status_new(ST_DATA_LOSS, "record at %lld is cut short", (long long)offset);
			break;
		}
		int64_t data_offset = offset + 9;
		if (tag == 'A') {
			uint32_t index;
			if (length < 4 || fread(&index, 4, 1, file->f) != 1 || index >= file->nds) {
				status = recover ? NULL : status_new(ST_INVALID_FORMAT, "bad append at %lld", (long long)offset);
				break;
			}
			struct dataset *ds = &file->ds[index];
			add_chunk(ds, (int64_t)(length - 4) / ds->item_bytes, data_offset + 4);
		} else if (tag == 'D' || tag == 'T') {
			payload = realloc(payload, length + 1);
			if (length && fread(payload, length, 1, file->f) != 1) {
				status = status_errno("d7 read");
				break;
			}
			int32_t *head = (int32_t *)payload;
			if (tag == 'D' && length >= 12 && type_size(head[0]) != 0)
				add_dataset(file, payload + 12, length - 12, head[0], head[1], head[2]);
			else if (tag == 'T' && length >= 4 && 4 + (uint64_t)(uint32_t)head[0] <= length)
				set_attribute(file, payload + 4, (uint32_t)head[0], payload + 4 + head[0], length - 4 - (uint32_t)head[0]);
			else {
				status = recover ? NULL : status_new(ST_INVALID_FORMAT, "bad record at %lld", (long long)offset);
				break;
			}
		} else {
			status = recover ? NULL : status_new(ST_INVALID_FORMAT, "unknown record at %lld", (long long)offset);
			break;
		}
		offset = data_offset + (int64_t)length;
		fseeko(file->f, offset, SEEK_SET);
	}
	free(payload);
	return status;
}

EXPORT status_t d7_open(const char *filename, int read_only, const char *backend, const char *options, void **handle)
{
	*handle = NULL;
	if (backend && *backend && strcmp(backend, "seven") != 0)
		return status_new(ST_INVALID_ARGUMENT, "unknown d7 backend '%s'", backend);

	struct d7file *file = calloc(1, sizeof(*file));
	file->read_only = read_only;
	file->f = fopen(filename, read_only ? "rb" : "w+b");
	if (!file->f) {
		status_t status = status_errno(filename);
		free_file(file);
		return status;
	}

	status_t status = read_only
		? scan(file, options && strstr(options, "recover") != NULL)
		: (fwrite(MAGIC, 8, 1, file->f) == 1 ? NULL : status_errno(filename));
	if (status) {
		free_file(file);
		return status;
	}
	*handle = file;
	return NULL;
}

EXPORT void d7_close(struct d7file *file)
{
	if (file)
		free_file(file);
}

EXPORT status_t d7_flush(struct d7file *file)
{
	if (!file->read_only && fflush(file->f) != 0)
		return status_errno("d7 flush");
	return NULL;
}

EXPORT status_t d7_create_dataset(struct d7file *file, const char *name, int tid, int width, int height)
{
	if (file->read_only)
		return status_new(ST_FAILED_PRECONDITION, "file is open read-only");
	if (type_size(tid) == 0 || width < 0 || height < 0 || (width == 0 && height > 0))
		return status_new(ST_INVALID_ARGUMENT, "%s: unsupported type %d or shape %dx%d", name, tid, width, height);
	if (find_dataset(file, name))
		return status_new(ST_ALREADY_EXISTS, "dataset '%s' exists", name);

	int32_t head[3] = {tid, width, height};
	status_t status = write_record(file, 'D', head, sizeof(head), name, strlen(name));
	if (!status)
		add_dataset(file, name, strlen(name), tid, width, height);
	return status;
}

EXPORT status_t d7_append(struct d7file *file, const char *name, int64_t items, const void *data)
{
	if (file->read_only)
		return status_new(ST_FAILED_PRECONDITION, "file is open read-only");
	struct dataset *ds = find_dataset(file, name);
	if (!ds)
		return status_new(ST_NOT_FOUND, "no dataset '%s'", name);
	if (items < 0)
		return status_new(ST_INVALID_ARGUMENT, "%s: negative item count", name);

	uint32_t index = (uint32_t)(ds - file->ds);
	int64_t offset = ftello(file->f) + 9 + 4;
	status_t status = write_record(file, 'A', &index, 4, data, (size_t)(items * ds->item_bytes));
	if (!status)
		add_chunk(ds, items, offset);
	return status;
}

EXPORT status_t d7_set_attribute(struct d7file *file, const char *name, const char *value)
{
	if (file->read_only)
		return status_new(ST_FAILED_PRECONDITION, "file is open read-only");
	size_t name_length = strlen(name), value_length = strlen(value);
	char *head = malloc(4 + name_length);
	*(uint32_t *)head = (uint32_t)name_length;
	memcpy(head + 4, name, name_length);
	status_t status = write_record(file, 'T', head, 4 + name_length, value, value_length);
	free(head);
	if (!status)
		set_attribute(file, name, name_length, value, value_length);
	return status;
}

EXPORT status_t d7_read(struct d7file *file, const char *name, int64_t offset, int64_t items, void *data)
{
	struct dataset *ds = find_dataset(file, name);
	if (!ds)
		return status_new(ST_NOT_FOUND, "no dataset '%s'", name);
	if (offset < 0 || items < 0 || offset + items > ds->items)
		return status_new(ST_OUT_OF_RANGE, "%s: items %lld..%lld beyond %lld", name,
			(long long)offset, (long long)(offset + items), (long long)ds->items);
	if (!file->read_only)
		fflush(file->f);

	char *out = data;
	for (size_t i = 0; i < ds->nchunks && items > 0; i++) {
		struct chunk *c = &ds->chunks[i];
		if (offset >= c->first_item + c->items)
			continue;
		int64_t skip = offset - c->first_item, take = c->items - skip < items ? c->items - skip : items;
		size_t bytes = (size_t)(take * ds->item_bytes);
		if (pread(fileno(file->f), out, bytes, c->offset + skip * ds->item_bytes) != (ssize_t)bytes)
			return status_errno("d7 read");
		out += bytes;
		offset += take;
		items -= take;
	}
	return NULL;
}

EXPORT void d7_info(struct d7file *file, struct d7_info **result)
{
	struct d7_info *info = calloc(1, sizeof(*info));
	size_t names = 1, values = 1, ds_names = 1;
	for (size_t i = 0; i < file->nattrs; i++) {
		names += strlen(file->attrs[i].name) + 1;
		values += strlen(file->attrs[i].value) + 1;
	}
	for (size_t i = 0; i < file->nds; i++)
		ds_names += strlen(file->ds[i].name) + 1;

	info->attr_count = (int)file->nattrs;
	info->attr_names = malloc(names);
	info->attr_values = malloc(values);
	info->ds_count = (int)file->nds;
	info->ds_names = malloc(ds_names);
	info->ds_types = malloc(sizeof(int) * (file->nds + 1));
	info->ds_sizes = malloc(sizeof(int64_t) * 3 * (file->nds + 1));
	info->ranks = malloc(sizeof(int) * (file->nds + 1));

	char *n = info->attr_names, *v = info->attr_values, *d = info->ds_names;
	for (size_t i = 0; i < file->nattrs; i++) {
		n = stpcpy(n, file->attrs[i].name) + 1;
		v = stpcpy(v, file->attrs[i].value) + 1;
	}
	for (size_t i = 0; i < file->nds; i++) {
		struct dataset *ds = &file->ds[i];
		d = stpcpy(d, ds->name) + 1;
		info->ds_types[i] = ds->tid;
		info->ds_sizes[i * 3] = ds->items;
		info->ds_sizes[i * 3 + 1] = ds->width;
		info->ds_sizes[i * 3 + 2] = ds->height;
		info->ranks[i] = ds->width == 0 ? 1 : ds->height == 0 ? 2 : 3;
	}
	*result = info;
}

EXPORT void d7_free_info(struct d7_info *info)
{
	if (!info)
		return;
	free(info->attr_names);
	free(info->attr_values);
	free(info->ds_names);
	free(info->ds_types);
	free(info->ds_sizes);
	free(info->ranks);
	free(info);
}
