/* Stand-in for ole32's ReleaseStgMedium, which does not exist here. It frees an HGLOBAL medium
   through the kernel32 stand-in, unless another object owns it (pUnkForRelease). */
#include <stdint.h>

unsigned GlobalFree(unsigned hMem);

/* STGMEDIUM as the handler declares it. */
typedef struct
{
	uint32_t tymed, hGlobal, pUnkForRelease;
} STGMEDIUM;

void ReleaseStgMedium(STGMEDIUM *pmedium)
{
	if (pmedium->tymed == 1 && !pmedium->pUnkForRelease)	/* TYMED_HGLOBAL */
		GlobalFree(pmedium->hGlobal);
}
