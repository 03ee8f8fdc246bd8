/* Stand-in for the native SpeedLib.dll that HPI2.cs (zlib_compress) and Zip7.cs (lzma_compress)
   call through DllImport: the two functions, built with gcc on Debian's zlib and liblzma. */
#include <stdint.h>
#include <zlib.h>
#include <lzma.h>

/* zlib-compresses insize bytes of data into out, with the best compression; returns the
   compressed length, or -1 when out is too small or zlib fails. */
int zlib_compress(const uint8_t *data, uint8_t *out, int insize, int outsize)
{
	uLongf outlen = (uLongf)outsize;

	if (compress2(out, &outlen, data, (uLong)insize, Z_BEST_COMPRESSION) != Z_OK)
		return -1;
	return (int)outlen;
}

/* Writes the 5 LZMA property bytes at out[0..5) and the raw LZMA stream after them. The size is
   known to the encoder, so the stream carries no end marker, as 7z stores the unpacked size.
   Returns the length of the stream alone, 0 on failure. */
uint64_t lzma_compress(const uint8_t *data, uint8_t *out, uint64_t insize, uint64_t outsize)
{
	lzma_options_lzma options;
	lzma_filter filters[2];
	size_t outpos = 0;

	if (outsize < 5 || lzma_lzma_preset(&options, LZMA_PRESET_DEFAULT))
		return 0;
	options.ext_flags = 0;
	options.ext_size_low = (uint32_t)insize;
	options.ext_size_high = (uint32_t)(insize >> 32);
	filters[0].id = LZMA_FILTER_LZMA1EXT;
	filters[0].options = &options;
	filters[1].id = LZMA_VLI_UNKNOWN;

	if (lzma_properties_encode(filters, out) != LZMA_OK
		|| lzma_raw_buffer_encode(filters, NULL, data, (size_t)insize, out + 5, &outpos, (size_t)(outsize - 5)) != LZMA_OK)
		return 0;
	return outpos;
}
