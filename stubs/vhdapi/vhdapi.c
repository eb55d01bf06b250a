/*
 * Stand-in for the third-party VHD driver DLL (VHD_API_x64.dll / VHD_API_x86.dll) that
 * MountToolLib's VHDManager calls, built as an ELF library under those names. It has the entry
 * points that are reached: GetDrvrVer, GetPartitions, MountVol, UnMountVol, CreateDisk, and
 * GetSysDir, RegDrv, UnRegDrv.
 *
 * A VHD here is a real fixed VHD (disk data, then the 512-byte "conectix" footer) whose MBR
 * partition table is read; a differencing VHD made by CreateDisk names its parent in its
 * dynamic disk header. "Mounting" partition N of an image at drive number D makes the entry
 * "<'A'+D>:" in the working directory a symbolic link to the folder "<image>.p<N>" beside the
 * base image, which holds that partition's files. A parent that is not at the path the child
 * names is looked for, as a relative locator finds it, by its file name beside the child.
 * Strings are UTF-16; '\' is read as '/'.
 * Error codes are the driver's: -3 bad VHD, -4 bad drive letter (or nothing mounted there),
 * -8 bad partition table, -9 no such partition, -10 unsupported VHD type, -11 cannot read,
 * -12 cannot write, -18 parent not found.
 */
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct {
	int64_t StartingOffset;
	uint64_t PartitionLength;
	uint32_t HiddenSectors;
	int32_t PartitionNumber;
	uint8_t PartitionType, BootIndicator, RecognizedPartition, RewritePartition;
} PARTITION_INFORMATION;

typedef struct {
	uint16_t wszVolume[260];
	int32_t nDosDriveNo, bExclusiveAccess, bMountManager, bMountReadOnly, bMountRemovable;
	int32_t VolumeMountedReadOnlyAfterAccessDenied, nPartitionNo;
} VHDMount;

typedef struct {
	int32_t nDosDriveNo, ignoreOpenFiles;
} VHDUnMount;

typedef struct {
	uint32_t BlockSize;
	int32_t DiskType;
	uint16_t fileName[260];
	uint16_t parentName[260];
	int32_t OverWrite;
	uint64_t DiskSize;
} VHDCreateParams;

enum { FIXED = 2, DYNAMIC = 3, DIFFERENCING = 4 };

/* UTF-16 (host order, or big-endian when be is set) to UTF-8, '\' becoming '/'. */
static void to_utf8(const uint16_t *w, size_t n, int be, char *out, size_t size)
{
	size_t o = 0;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = be ? (uint16_t)((w[i] >> 8) | (w[i] << 8)) : w[i];
		if (c == 0)
			break;
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) {
			uint32_t lo = be ? (uint16_t)((w[i + 1] >> 8) | (w[i + 1] << 8)) : w[i + 1];
			c = 0x10000 + ((c - 0xD800) << 10) + (lo - 0xDC00);
			i++;
		}
		if (c == '\\')
			c = '/';
		if (o + 4 >= size)
			break;
		if (c < 0x80) {
			out[o++] = (char)c;
		} else if (c < 0x800) {
			out[o++] = (char)(0xC0 | (c >> 6));
			out[o++] = (char)(0x80 | (c & 0x3F));
		} else if (c < 0x10000) {
			out[o++] = (char)(0xE0 | (c >> 12));
			out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
			out[o++] = (char)(0x80 | (c & 0x3F));
		} else {
			out[o++] = (char)(0xF0 | (c >> 18));
			out[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
			out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
			out[o++] = (char)(0x80 | (c & 0x3F));
		}
	}
	out[o] = 0;
}

static uint32_t be32(const unsigned char *p) { return (uint32_t)p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]; }
static uint32_t le32(const unsigned char *p) { return (uint32_t)p[3] << 24 | p[2] << 16 | p[1] << 8 | p[0]; }

static void put_be32(unsigned char *p, uint32_t v) { p[0] = v >> 24; p[1] = v >> 16; p[2] = v >> 8; p[3] = v; }
static void put_be64(unsigned char *p, uint64_t v) { put_be32(p, (uint32_t)(v >> 32)); put_be32(p + 4, (uint32_t)v); }

/* Follows differencing images to the base (fixed) image; 0 or an error code. */
static int resolve(const char *image, char *base)
{
	char path[PATH_MAX];
	snprintf(path, sizeof path, "%s", image);
	for (int depth = 0; depth < 32; depth++) {
		unsigned char footer[512];
		FILE *f = fopen(path, "rb");
		if (!f)
			return -11;
		if (fseek(f, -512, SEEK_END) != 0 || fread(footer, 1, 512, f) != 512 || memcmp(footer, "conectix", 8) != 0) {
			fclose(f);
			return -3;
		}
		uint32_t type = be32(footer + 0x3C);
		if (type == FIXED) {
			fclose(f);
			return realpath(path, base) ? 0 : -11;
		}
		if (type != DIFFERENCING) {
			fclose(f);
			return -10;
		}
		unsigned char header[1024];
		if (fseek(f, 512, SEEK_SET) != 0 || fread(header, 1, 1024, f) != 1024 || memcmp(header, "cxsparse", 8) != 0) {
			fclose(f);
			return -3;
		}
		fclose(f);
		char parent[PATH_MAX];
		to_utf8((const uint16_t *)(header + 0x40), 256, 1, parent, sizeof parent);
		if (access(parent, R_OK) != 0) {
			/* As a relative locator does: the parent's file name beside the child. */
			const char *dir = strrchr(path, '/'), *name = strrchr(parent, '/');
			char beside[PATH_MAX];
			snprintf(beside, sizeof beside, "%.*s%s", dir ? (int)(dir - path + 1) : 0, path, name ? name + 1 : parent);
			if (access(beside, R_OK) == 0)
				snprintf(parent, sizeof parent, "%s", beside);
		}
		snprintf(path, sizeof path, "%s", parent);
	}
	return -3;
}

static int recognized(uint8_t type)
{
	return type == 0x01 || type == 0x04 || type == 0x06 || type == 0x07 || type == 0x0B || type == 0x0C || type == 0x0E;
}

/* The MBR's partitions; the count, or an error code. */
static int read_partitions(const char *base, PARTITION_INFORMATION parts[4])
{
	unsigned char mbr[512];
	FILE *f = fopen(base, "rb");
	if (!f)
		return -11;
	size_t got = fread(mbr, 1, 512, f);
	fclose(f);
	if (got != 512 || mbr[510] != 0x55 || mbr[511] != 0xAA)
		return -8;
	int n = 0;
	for (int i = 0; i < 4; i++) {
		const unsigned char *e = mbr + 446 + 16 * i;
		if (e[4] == 0)
			continue;
		memset(&parts[n], 0, sizeof parts[n]);
		parts[n].StartingOffset = (int64_t)le32(e + 8) * 512;
		parts[n].PartitionLength = (uint64_t)le32(e + 12) * 512;
		parts[n].HiddenSectors = le32(e + 8);
		parts[n].PartitionNumber = i + 1;
		parts[n].PartitionType = e[4];
		parts[n].BootIndicator = e[0] == 0x80;
		parts[n].RecognizedPartition = recognized(e[4]);
		n++;
	}
	return n;
}

uint32_t GetDrvrVer(void)
{
	return 1;
}

int GetSysDir(uint16_t *dir, int size)
{
	if (size < 2)
		return 0;
	dir[0] = '/';
	dir[1] = 0;
	return 1;
}

int RegDrv(const uint16_t *source, const uint16_t *dest)
{
	return 0;
}

int UnRegDrv(void)
{
	return 0;
}

int GetPartitions(const uint16_t *fileName, PARTITION_INFORMATION *buffer, int size, int *count)
{
	char image[PATH_MAX], base[PATH_MAX];
	PARTITION_INFORMATION parts[4];
	to_utf8(fileName, 260, 0, image, sizeof image);
	int r = resolve(image, base);
	if (r != 0)
		return r;
	int n = read_partitions(base, parts);
	if (n < 0)
		return n;
	*count = n;
	if (!buffer || size < n * (int)sizeof(PARTITION_INFORMATION))
		return -2;
	memcpy(buffer, parts, n * sizeof(PARTITION_INFORMATION));
	return 0;
}

static void drive_link(int drive, char *link, size_t size)
{
	char cwd[PATH_MAX];
	snprintf(link, size, "%s/%c:", getcwd(cwd, sizeof cwd) ? cwd : ".", 'A' + drive);
}

int MountVol(VHDMount *mount)
{
	char image[PATH_MAX], base[PATH_MAX], folder[PATH_MAX + 16], link[PATH_MAX + 4];
	PARTITION_INFORMATION parts[4];
	struct stat st;
	if (mount->nDosDriveNo < 0 || mount->nDosDriveNo >= 26)
		return -4;
	to_utf8(mount->wszVolume, 260, 0, image, sizeof image);
	int r = resolve(image, base);
	if (r != 0)
		return r;
	int n = read_partitions(base, parts);
	if (n < 0)
		return n;
	int found = 0;
	for (int i = 0; i < n; i++)
		found |= parts[i].PartitionNumber == mount->nPartitionNo && parts[i].RecognizedPartition;
	if (!found)
		return -9;
	snprintf(folder, sizeof folder, "%s.p%d", base, mount->nPartitionNo);
	if (stat(folder, &st) != 0 || !S_ISDIR(st.st_mode))
		return -11;
	drive_link(mount->nDosDriveNo, link, sizeof link);
	if (lstat(link, &st) == 0)
		return -4;
	return symlink(folder, link) == 0 ? 0 : -1;
}

int UnMountVol(VHDUnMount *unmount)
{
	char link[PATH_MAX + 4];
	struct stat st;
	if (unmount->nDosDriveNo < 0 || unmount->nDosDriveNo >= 26)
		return -4;
	drive_link(unmount->nDosDriveNo, link, sizeof link);
	if (lstat(link, &st) != 0 || !S_ISLNK(st.st_mode))
		return -4;
	return unlink(link) == 0 ? 0 : -1;
}

static void make_footer(unsigned char *footer, uint32_t type, uint64_t dataOffset, uint64_t size)
{
	memset(footer, 0, 512);
	memcpy(footer, "conectix", 8);
	put_be32(footer + 0x08, 2);          /* features */
	put_be32(footer + 0x0C, 0x00010000); /* version 1.0 */
	put_be64(footer + 0x10, dataOffset);
	put_be64(footer + 0x28, size);
	put_be64(footer + 0x30, size);
	put_be32(footer + 0x3C, type);
}

int CreateDisk(VHDCreateParams *params)
{
	char name[PATH_MAX], parentPath[PATH_MAX], parent[PATH_MAX];
	unsigned char footer[512];
	to_utf8(params->fileName, 260, 0, name, sizeof name);
	if (!params->OverWrite && access(name, F_OK) == 0)
		return -12;
	if (params->DiskType == DIFFERENCING) {
		to_utf8(params->parentName, 260, 0, parentPath, sizeof parentPath);
		if (!realpath(parentPath, parent))
			return -18;
		unsigned char header[1024];
		memset(header, 0, sizeof header);
		memcpy(header, "cxsparse", 8);
		put_be64(header + 0x08, UINT64_MAX); /* no data blocks */
		put_be32(header + 0x1C, params->BlockSize);
		/* parent's name, UTF-16 big-endian (ASCII and two-byte UTF-8 are carried over) */
		size_t j = 0;
		for (size_t i = 0; parent[i] && j < 255; i++, j++) {
			unsigned char c = (unsigned char)parent[i];
			uint16_t u = c;
			if (c >= 0xC0 && parent[i + 1]) {
				u = (uint16_t)(((c & 0x1F) << 6) | (parent[i + 1] & 0x3F));
				i++;
			}
			header[0x40 + 2 * j] = u >> 8;
			header[0x40 + 2 * j + 1] = u & 0xFF;
		}
		make_footer(footer, DIFFERENCING, 512, 0);
		FILE *f = fopen(name, "wb");
		if (!f)
			return -12;
		int ok = fwrite(footer, 1, 512, f) == 512 && fwrite(header, 1, 1024, f) == 1024 && fwrite(footer, 1, 512, f) == 512;
		return fclose(f) == 0 && ok ? 0 : -12;
	}
	if (params->DiskType != FIXED)
		return -10;
	make_footer(footer, FIXED, UINT64_MAX, params->DiskSize);
	FILE *f = fopen(name, "wb");
	if (!f)
		return -12;
	int ok = fseek(f, (long)params->DiskSize, SEEK_SET) == 0 && fwrite(footer, 1, 512, f) == 512;
	return fclose(f) == 0 && ok ? 0 : -12;
}
