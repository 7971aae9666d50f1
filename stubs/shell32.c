/* Stand-in for shell32's DragQueryFile (the wide form the handler declares), which does not
   exist here. It reads the DROPFILES block behind an HDROP from the kernel32 stand-in. */
#include <stddef.h>
#include <stdint.h>

void *GlobalLock(unsigned hMem);

typedef struct
{
	uint32_t pFiles;	/* offset of the names: NUL-separated, ending in an empty one */
	int32_t x, y, fNC;
	int32_t fWide;	/* UTF-16 names when nonzero, else single bytes */
} DROPFILES;

static uint16_t NameChar(const char *names, size_t i, int wide)
{
	return wide ? ((const uint16_t *)names)[i] : (unsigned char)names[i];
}

unsigned DragQueryFile(unsigned hDrop, unsigned iFile, uint16_t *lpszFile, int cch)
{
	const DROPFILES *drop = GlobalLock(hDrop);
	const char *name;
	unsigned n, length;

	if (!drop)
		return 0;
	name = (const char *)drop + drop->pFiles;
	for (n = 0;; n++)
	{
		for (length = 0; NameChar(name, length, drop->fWide); length++)
			;
		if (length == 0)
			return iFile == 0xFFFFFFFF ? n : 0;
		if (n == iFile)
			break;
		name += (length + 1) * (drop->fWide ? 2 : 1);
	}
	if (!lpszFile)
		return length;
	if (cch < 1)
		return 0;
	if (length > (unsigned)cch - 1)
		length = cch - 1;
	for (n = 0; n < length; n++)
		lpszFile[n] = NameChar(name, n, drop->fWide);
	lpszFile[length] = 0;
	return length;
}
