/*
 * Stand-in for the two user32 calls that Mono lacks: OemToCharBuffA turns bytes of the OEM code
 * page 850 into the ANSI code page 1252, CharToOemBuffA the other way. Each byte is converted on
 * its own through iconv; a byte that iconv cannot map stays as it is. source and dest may be the
 * same buffer. The build compiles this into libuser32.so beside TFSConnector.dll.
 */
#include <iconv.h>
#include <stddef.h>

static void convert(const char *from, const char *to, const unsigned char *source, unsigned char *dest, unsigned int size)
{
  iconv_t cd = iconv_open(to, from);
  for (unsigned int index = 0; index < size; index++) {
    char in = (char)source[index], out = 0;
    char *inp = &in, *outp = &out;
    size_t inleft = 1, outleft = 1;
    int ok = 0;
    if (cd != (iconv_t)-1) {
      iconv(cd, NULL, NULL, NULL, NULL);
      ok = iconv(cd, &inp, &inleft, &outp, &outleft) != (size_t)-1 && outleft == 0;
    }
    dest[index] = ok ? (unsigned char)out : (unsigned char)in;
  }
  if (cd != (iconv_t)-1)
    iconv_close(cd);
}

int OemToCharBuffA(const unsigned char *source, unsigned char *dest, unsigned int size)
{
  convert("CP850", "CP1252", source, dest, size);
  return 1;
}

int CharToOemBuffA(const unsigned char *source, unsigned char *dest, unsigned int size)
{
  convert("CP1252", "CP850", source, dest, size);
  return 1;
}
