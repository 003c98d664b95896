/* Dravario.Base.Native: the status block that Dravario.Base's Status.FromNative reads. */
#ifndef DRAVARIO_STATUS_H
#define DRAVARIO_STATUS_H

#include <stddef.h>
#include <stdint.h>

/* Codes as in Status.ErrorCodes. */
enum {
	ST_OK = 0,
	ST_UNKNOWN = 1,
	ST_INVALID_ARGUMENT = 2,
	ST_FAILED_PRECONDITION = 3,
	ST_OUT_OF_RANGE = 4,
	ST_NOT_FOUND = 5,
	ST_ALREADY_EXISTS = 6,
	ST_RESOURCE_EXHAUSTED = 7,
	ST_UNIMPLEMENTED = 8,
	ST_INTERNAL = 9,
	ST_DATA_LOSS = 10,
	ST_IO_ERROR = 11,
	ST_INVALID_FORMAT = 12,
	ST_END_OF_FILE = 13,
};

typedef void *status_t; /* NULL means success */

#define EXPORT __attribute__((visibility("default")))

/* A block of two pointers (free function, data buffer) and the data: one code byte, a 4-byte
 * big-endian message length and the message. The free function frees all of it. */
status_t status_new(int code, const char *format, ...);

/* A status for the current errno: NotFound for a missing path, else IoError. */
status_t status_errno(const char *what);

#endif
