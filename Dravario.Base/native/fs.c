/* Dravario.Base.Native: file status and permissions for Dravario.Base.Utils.Filesystem. */
#define _GNU_SOURCE
#include "status.h"

#include <errno.h>
#include <fcntl.h>
#include <sys/stat.h>

/* .NET DateTime ticks (100 ns since 0001-01-01) of a Unix time, UTC. */
static int64_t ticks(int64_t seconds, int64_t nanoseconds)
{
	return 621355968000000000LL + seconds * 10000000LL + nanoseconds / 100;
}

EXPORT status_t fs_stat(const char *path, int *is_directory, int *is_symlink, int *is_regular_file,
	int64_t *size, int64_t *created, int64_t *modified, int *mode)
{
	struct statx st;
	if (statx(AT_FDCWD, path, AT_SYMLINK_NOFOLLOW, STATX_BASIC_STATS | STATX_BTIME, &st) != 0)
		return status_errno(path);

	*is_directory = S_ISDIR(st.stx_mode);
	*is_symlink = S_ISLNK(st.stx_mode);
	*is_regular_file = S_ISREG(st.stx_mode);
	*size = (int64_t)st.stx_size;
	/* Without a birth time, the status change time stands in for it. */
	struct statx_timestamp born = (st.stx_mask & STATX_BTIME) ? st.stx_btime : st.stx_ctime;
	*created = ticks(born.tv_sec, born.tv_nsec);
	*modified = ticks(st.stx_mtime.tv_sec, st.stx_mtime.tv_nsec);
	*mode = st.stx_mode & 0777;
	return NULL;
}

/* Changes the entry itself, never what a link points to. A link on Linux has no mode of its own,
 * so "not supported" for a link leaves nothing to do. */
EXPORT status_t fs_chmod(const char *path, int mode)
{
	if (fchmodat(AT_FDCWD, path, (mode_t)mode, AT_SYMLINK_NOFOLLOW) == 0)
		return NULL;
	int error = errno;
	struct stat st;
	if (error == EOPNOTSUPP && lstat(path, &st) == 0 && S_ISLNK(st.st_mode))
		return NULL;
	errno = error;
	return status_errno(path);
}
