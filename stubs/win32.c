/*
 * Stand-in for the Windows native layer, for running the setup under Mono on Linux. Loaded with
 * LD_PRELOAD (Mono maps kernel32.dll to the process itself) and, as libntdll.so, found for
 * ntdll.dll. It holds only what the setup calls: uname reporting a Windows 10 version (so
 * Environment.OSVersion is 10.0.19045), NtCreateFile / GetFileInformationByHandle / WriteFile for
 * SafeLog (a handle is a file descriptor), OpenProcess / QueryFullProcessImageName / CloseHandle
 * from /proc (a handle is the process id), and MoveFileEx's delay-until-reboot, which records the
 * path in PendingFileRenameOperations.txt in the current folder (the machine folder).
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <sys/utsname.h>
#include <unistd.h>

typedef uint16_t wchar16;

int uname(struct utsname *u) {
  if (syscall(SYS_uname, u) != 0) return -1;
  strcpy(u->release, "10.0.19045");
  return 0;
}

/* UTF-16 (no surrogates in these paths) to UTF-8, n characters or up to NUL when n < 0. */
static void narrow(const wchar16 *w, int n, char *out, size_t size) {
  size_t o = 0;
  for (int i = 0; (n < 0 ? w[i] != 0 : i < n) && o + 4 < size; i++) {
    unsigned c = w[i];
    if (c < 0x80) out[o++] = (char)c;
    else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F); }
    else { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
  }
  out[o] = 0;
}

typedef struct { uint16_t Length, MaximumLength; wchar16 *Buffer; } UNICODE_STRING;
typedef struct {
  int Length; intptr_t RootDirectory; UNICODE_STRING *ObjectName; uint32_t Attributes;
  void *SecurityDescriptor, *SecurityQualityOfService;
} OBJECT_ATTRIBUTES;
typedef struct { intptr_t Status, Information; } IO_STATUS_BLOCK;

#define STATUS_NAME_NOT_FOUND ((int)0xC0000034)
#define STATUS_FILE_IS_A_DIRECTORY ((int)0xC00000BA)
#define STATUS_NOT_A_DIRECTORY ((int)0xC0000103)
#define STATUS_ACCESS_DENIED ((int)0xC0000022)

/* One name opened relative to RootDirectory (or an absolute \??\ path), never through a link:
 * a link is opened as itself. FILE_OPEN_IF (3) creates a missing name, FILE_OPEN (1) needs it.
 * Directories are opened to list, files to append. */
int NtCreateFile(intptr_t *handle, uint32_t access, OBJECT_ATTRIBUTES *oa, IO_STATUS_BLOCK *io,
    void *allocation, uint32_t attributes, uint32_t share, uint32_t disposition, uint32_t options,
    void *ea, uint32_t eaLength) {
  char name[4096];
  narrow(oa->ObjectName->Buffer, oa->ObjectName->Length / 2, name, sizeof name);
  int dirfd = oa->RootDirectory ? (int)oa->RootDirectory : AT_FDCWD;
  char *path = name;
  if (!oa->RootDirectory && strncmp(path, "\\??\\", 4) == 0) path += 4;
  for (char *p = path; *p; p++) if (*p == '\\') *p = '/';
  int dir = options & 1;
  struct stat st;
  if (fstatat(dirfd, path, &st, AT_SYMLINK_NOFOLLOW) != 0) {
    if (errno != ENOENT || disposition != 3) return STATUS_NAME_NOT_FOUND;
    if (dir && mkdirat(dirfd, path, 0755) != 0) return STATUS_ACCESS_DENIED;
    if (!dir) {
      int fd = openat(dirfd, path, O_WRONLY | O_APPEND | O_CREAT | O_EXCL | O_NOFOLLOW | O_CLOEXEC, 0644);
      if (fd < 0) return STATUS_ACCESS_DENIED;
      *handle = fd;
      io->Status = 0; io->Information = 2; /* FILE_CREATED */
      return 0;
    }
    fstatat(dirfd, path, &st, AT_SYMLINK_NOFOLLOW);
  }
  int fd;
  if (S_ISLNK(st.st_mode)) fd = openat(dirfd, path, O_PATH | O_NOFOLLOW | O_CLOEXEC);
  else if (dir && !S_ISDIR(st.st_mode)) return STATUS_NOT_A_DIRECTORY;
  else if (!dir && S_ISDIR(st.st_mode)) return STATUS_FILE_IS_A_DIRECTORY;
  else fd = openat(dirfd, path, (dir ? O_RDONLY | O_DIRECTORY : O_WRONLY | O_APPEND) | O_NOFOLLOW | O_CLOEXEC);
  if (fd < 0) return STATUS_ACCESS_DENIED;
  *handle = fd;
  io->Status = 0; io->Information = 1; /* FILE_OPENED */
  return 0;
}

typedef struct {
  uint32_t Attributes, C1, C2, A1, A2, W1, W2, Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
} FILE_INFO;

int GetFileInformationByHandle(intptr_t h, FILE_INFO *fi) {
  struct stat st;
  if (fstat((int)h, &st) != 0) return 0;
  memset(fi, 0, sizeof *fi);
  fi->Attributes = S_ISLNK(st.st_mode) ? 0x400 : S_ISDIR(st.st_mode) ? 0x10 : 0x80;
  fi->Volume = (uint32_t)st.st_dev;
  fi->SizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
  fi->SizeLow = (uint32_t)st.st_size;
  fi->Links = (uint32_t)st.st_nlink;
  fi->IndexHigh = (uint32_t)((uint64_t)st.st_ino >> 32);
  fi->IndexLow = (uint32_t)st.st_ino;
  return 1;
}

int WriteFile(intptr_t h, const char *buffer, int count, int *written, void *overlapped) {
  int done = 0;
  while (done < count) {
    ssize_t n = write((int)h, buffer + done, count - done);
    if (n < 0) { if (errno == EINTR) continue; break; }
    done += (int)n;
  }
  *written = done;
  return done == count;
}

intptr_t OpenProcess(int rights, int inherit, int pid) {
  char p[64];
  snprintf(p, sizeof p, "/proc/%d", pid);
  return access(p, F_OK) == 0 ? pid : 0;
}

int CloseHandle(intptr_t h) { return 1; }

/* The program's own file, as Windows names it: for a program that Mono runs, the assembly it was
 * started with rather than the runtime. */
int QueryFullProcessImageNameW(intptr_t h, int flags, wchar16 *name, int *size) {
  char p[64], exe[4096] = "", cmd[8192];
  snprintf(p, sizeof p, "/proc/%d/exe", (int)h);
  ssize_t n = readlink(p, exe, sizeof exe - 1);
  if (n <= 0) return 0;
  exe[n] = 0;
  const char *base = strrchr(exe, '/') ? strrchr(exe, '/') + 1 : exe;
  if (strncmp(base, "mono", 4) == 0) {
    snprintf(p, sizeof p, "/proc/%d/cmdline", (int)h);
    FILE *f = fopen(p, "r");
    if (!f) return 0;
    size_t len = fread(cmd, 1, sizeof cmd - 1, f);
    fclose(f);
    cmd[len] = 0;
    for (size_t i = strlen(cmd) + 1; i < len; i += strlen(cmd + i) + 1) {
      if (cmd[i] == '-') continue;
      if (cmd[i] == '/') snprintf(exe, sizeof exe, "%s", cmd + i);
      else {
        char cwd[2048] = "";
        snprintf(p, sizeof p, "/proc/%d/cwd", (int)h);
        ssize_t c = readlink(p, cwd, sizeof cwd - 1);
        cwd[c > 0 ? c : 0] = 0;
        snprintf(exe, sizeof exe, "%s/%s", cwd, cmd + i);
      }
      break;
    }
  }
  int i = 0;
  for (const unsigned char *s = (const unsigned char *)exe; *s && i < *size - 1; i++) {
    unsigned c = *s++;
    if (c >= 0xE0) { c = (c & 0x0F) << 12 | (s[0] & 0x3F) << 6 | (s[1] & 0x3F); s += 2; }
    else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (s[0] & 0x3F); s++; }
    name[i] = (wchar16)c;
  }
  name[i] = 0;
  *size = i;
  return 1;
}

/* MOVEFILE_DELAY_UNTIL_REBOOT (4) with no target: the path goes on the list for the restart. */
int MoveFileExW(const wchar16 *from, const wchar16 *to, int flags) {
  if (to != NULL || !(flags & 4)) return 0;
  char path[4096];
  narrow(from, -1, path, sizeof path);
  FILE *f = fopen("PendingFileRenameOperations.txt", "a");
  if (!f) return 0;
  fprintf(f, "%s\n", path);
  fclose(f);
  return 1;
}
