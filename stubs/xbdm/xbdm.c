/*
 * Stand-in for xbdm.dll, the console's debug manager client, of which TraceDumpEngine imports
 * DmBinaryDecompress by ordinal #2 (Statistics.cs). It stands in for the devkit's own codec with
 * zlib: it inflates a zlib stream into the output buffer and returns 0 on success, non-zero on
 * failure, so traces compressed by a real devkit don't decode with it. Built as libxbdm.so.
 */
#include <zlib.h>

int DmBinaryDecompress(const unsigned char *in, int sizeIn, unsigned char *out, int sizeOut) __asm__("\"#2\"");

int DmBinaryDecompress(const unsigned char *in, int sizeIn, unsigned char *out, int sizeOut)
{
    uLongf length = (uLongf)sizeOut;
    if (sizeIn < 0 || sizeOut < 0) return -1;
    return uncompress(out, &length, in, (uLong)sizeIn) == Z_OK ? 0 : 1;
}
