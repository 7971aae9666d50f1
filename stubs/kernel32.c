/* Stand-in for kernel32's GlobalAlloc, GlobalLock and GlobalFree, which do not exist here. As in
   32-bit Windows, a block is known by a small handle number, and GlobalLock turns it into memory. */
#include <stdlib.h>

#define BLOCKS 256

static void *blocks[BLOCKS];

unsigned GlobalAlloc(unsigned uFlags, size_t dwBytes)
{
	for (unsigned hMem = 1; hMem < BLOCKS; hMem++)
		if (!blocks[hMem])
			return (blocks[hMem] = calloc(1, dwBytes ? dwBytes : 1)) ? hMem : 0;
	return 0;
}

void *GlobalLock(unsigned hMem)
{
	return hMem < BLOCKS ? blocks[hMem] : NULL;
}

unsigned GlobalFree(unsigned hMem)
{
	if (hMem >= BLOCKS || !blocks[hMem])
		return hMem;
	free(blocks[hMem]);
	blocks[hMem] = NULL;
	return 0;
}
