/*
 * Stand-in for the e-reader maker's native library BambookCore.dll, which cannot be had here.
 * It holds the functions that src/Bambook/Snb/BambookSdk.cs calls, and packs a folder into one
 * archive of its own layout (not the maker's):
 *
 *   "SNBSTUB1"                      8 bytes, the header
 *   count                           4 bytes, little-endian, the number of members
 *   per member:
 *     name length, name             4 bytes, then the relative path ('/' between folders)
 *     data length, data             8 bytes, then the file's bytes
 *
 * and nothing after the last member. The result codes are those of BambookSdk.Result.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

enum {
    Success = 0,
    Fail = 1001,
    NotImplemented,
    Disconnected,
    ParameterError,
    Timeout,
    InvalidHandle,
    InvalidFile,
    InvalidDirectory,
    Busy = 1010,
    EndOfFile,
    IOError,
    FileNotInside,
};

static const char MAGIC[8] = { 'S', 'N', 'B', 'S', 'T', 'U', 'B', '1' };

static int write_uint(FILE *file, uint64_t value, int size) {
    unsigned char bytes[8];
    for (int i = 0; i < size; i++)
        bytes[i] = (unsigned char)(value >> (8 * i));
    return fwrite(bytes, 1, size, file) == (size_t)size;
}

static int read_uint(FILE *file, uint64_t *value, int size) {
    unsigned char bytes[8];
    if (fread(bytes, 1, size, file) != (size_t)size)
        return 0;
    *value = 0;
    for (int i = 0; i < size; i++)
        *value |= (uint64_t)bytes[i] << (8 * i);
    return 1;
}

/* Copies length bytes from one stream to another; out may be NULL to skip them. */
static int copy_bytes(FILE *in, FILE *out, uint64_t length) {
    char buffer[65536];
    while (length > 0) {
        size_t chunk = length < sizeof buffer ? (size_t)length : sizeof buffer;
        if (fread(buffer, 1, chunk, in) != chunk)
            return 0;
        if (out != NULL && fwrite(buffer, 1, chunk, out) != chunk)
            return 0;
        length -= chunk;
    }
    return 1;
}

/* Appends every file under dir (relative path rel, "" at the root) to the archive. */
static int pack_dir(FILE *archive, const char *dir, const char *rel, uint32_t *count) {
    DIR *handle = opendir(dir);
    if (handle == NULL)
        return IOError;
    int result = Success;
    struct dirent *entry;
    while (result == Success && (entry = readdir(handle)) != NULL) {
        if (strcmp(entry->d_name, ".") == 0 || strcmp(entry->d_name, "..") == 0)
            continue;
        char *path = malloc(strlen(dir) + strlen(entry->d_name) + 2);
        char *name = malloc(strlen(rel) + strlen(entry->d_name) + 2);
        sprintf(path, "%s/%s", dir, entry->d_name);
        sprintf(name, rel[0] ? "%s/%s" : "%s%s", rel, entry->d_name);
        struct stat info;
        if (stat(path, &info) != 0) {
            result = IOError;
        }
        else if (S_ISDIR(info.st_mode)) {
            result = pack_dir(archive, path, name, count);
        }
        else {
            FILE *in = fopen(path, "rb");
            if (in == NULL
                || !write_uint(archive, strlen(name), 4)
                || fwrite(name, 1, strlen(name), archive) != strlen(name)
                || !write_uint(archive, (uint64_t)info.st_size, 8)
                || !copy_bytes(in, archive, (uint64_t)info.st_size))
                result = IOError;
            if (in != NULL)
                fclose(in);
            (*count)++;
        }
        free(path);
        free(name);
    }
    closedir(handle);
    return result;
}

/*
 * Walks the archive's members. With wanted set, stops at the member of that name, leaving the
 * stream at its data and its length in *found_length; else checks the whole archive.
 */
static int walk(FILE *archive, const char *wanted, uint64_t *found_length) {
    char magic[sizeof MAGIC];
    uint64_t count, name_length, data_length;
    if (fread(magic, 1, sizeof magic, archive) != sizeof magic || memcmp(magic, MAGIC, sizeof magic) != 0
        || !read_uint(archive, &count, 4))
        return InvalidFile;
    for (uint64_t i = 0; i < count; i++) {
        if (!read_uint(archive, &name_length, 4))
            return InvalidFile;
        char *name = malloc(name_length + 1);
        if (name == NULL)
            return InvalidFile;
        int ok = fread(name, 1, name_length, archive) == name_length && read_uint(archive, &data_length, 8);
        name[ok ? name_length : 0] = '\0';
        int match = ok && wanted != NULL && strcmp(name, wanted) == 0;
        free(name);
        if (!ok)
            return InvalidFile;
        if (match) {
            *found_length = data_length;
            return Success;
        }
        if (!copy_bytes(archive, NULL, data_length))
            return InvalidFile;
    }
    if (fgetc(archive) != EOF)
        return InvalidFile;
    return wanted == NULL ? Success : FileNotInside;
}

int BambookGetSDKVersion(uint32_t *version) {
    if (version == NULL)
        return ParameterError;
    *version = 0x00090000;
    return Success;
}

int BambookPackSnbFromDir(const char *snbName, const char *rootDir) {
    if (snbName == NULL || rootDir == NULL)
        return ParameterError;
    struct stat info;
    if (stat(rootDir, &info) != 0 || !S_ISDIR(info.st_mode))
        return InvalidDirectory;
    FILE *archive = fopen(snbName, "wb");
    if (archive == NULL)
        return IOError;
    uint32_t count = 0;
    int result = fwrite(MAGIC, 1, sizeof MAGIC, archive) == sizeof MAGIC && write_uint(archive, 0, 4)
        ? pack_dir(archive, rootDir, "", &count) : IOError;
    /* The member count is known only now, so it is written back into the header. */
    if (result == Success && (fseek(archive, sizeof MAGIC, SEEK_SET) != 0 || !write_uint(archive, count, 4)))
        result = IOError;
    if (fclose(archive) != 0 && result == Success)
        result = IOError;
    return result;
}

int BambookVerifySnbFile(const char *snbName) {
    if (snbName == NULL)
        return ParameterError;
    FILE *archive = fopen(snbName, "rb");
    if (archive == NULL)
        return IOError;
    int result = walk(archive, NULL, NULL);
    fclose(archive);
    return result;
}

int BambookUnpackFileFromSnb(const char *snbName, const char *relativePath, const char *outputName) {
    if (snbName == NULL || relativePath == NULL || outputName == NULL)
        return ParameterError;
    int result = BambookVerifySnbFile(snbName);
    if (result != Success)
        return result;
    FILE *archive = fopen(snbName, "rb");
    if (archive == NULL)
        return IOError;
    uint64_t length = 0;
    result = walk(archive, relativePath, &length);
    if (result == Success) {
        FILE *out = fopen(outputName, "wb");
        if (out == NULL || !copy_bytes(archive, out, length))
            result = IOError;
        if (out != NULL && fclose(out) != 0)
            result = IOError;
    }
    fclose(archive);
    return result;
}

/* The marshaller frees the returned string, so it comes from malloc. */
char *BambookGetErrorString(int code) {
    const char *message;
    switch (code) {
        case Success: message = "Success."; break;
        case Fail: message = "Failed."; break;
        case NotImplemented: message = "The function is not implemented."; break;
        case Disconnected: message = "The device is disconnected."; break;
        case ParameterError: message = "Invalid parameter."; break;
        case Timeout: message = "Timeout or I/O failure."; break;
        case InvalidHandle: message = "Invalid handle."; break;
        case InvalidFile: message = "Not a valid snb file."; break;
        case InvalidDirectory: message = "Not a valid directory."; break;
        case Busy: message = "Still busy in a previous operation."; break;
        case EndOfFile: message = "End of file reached."; break;
        case IOError: message = "I/O error."; break;
        case FileNotInside: message = "The file is not in the snb archive."; break;
        default: message = "Unknown error."; break;
    }
    return strdup(message);
}
