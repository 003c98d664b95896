/* Dravario.Base.Native: status blocks handed to C# (see status.h). */
#include "status.h"

#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

struct status_block {
	void (*free_fn)(void *);
	uint8_t *data;
};

static void status_free(void *block)
{
	free(block);
}

status_t status_new(int code, const char *format, ...)
{
	va_list args;
	va_start(args, format);
	int length = vsnprintf(NULL, 0, format, args);
	va_end(args);
	if (length < 0)
		length = 0;

	struct status_block *block = malloc(sizeof(*block) + 5 + (size_t)length + 1);
	if (!block)
		return NULL;
	block->free_fn = status_free;
	block->data = (uint8_t *)(block + 1);
	block->data[0] = (uint8_t)code;
	block->data[1] = (uint8_t)(length >> 24);
	block->data[2] = (uint8_t)(length >> 16);
	block->data[3] = (uint8_t)(length >> 8);
	block->data[4] = (uint8_t)length;

	va_start(args, format);
	vsnprintf((char *)block->data + 5, (size_t)length + 1, format, args);
	va_end(args);
	return block;
}

status_t status_errno(const char *what)
{
	int err = errno;
	return status_new(err == ENOENT ? ST_NOT_FOUND : ST_IO_ERROR, "%s: %s", what, strerror(err));
}
