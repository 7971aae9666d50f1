/* Stand-in for user32's InsertMenu, which does not exist here: with no menu on screen, it
   prints the item it is given on standard output. The handler's text comes as UTF-8. */
#include <stdio.h>

int InsertMenu(int hMenu, int uPosition, unsigned uFlags, int uIDNewItem, const char *lpNewItem)
{
	printf("InsertMenu: menu %d, position %d, command %d: %s\n", hMenu, uPosition, uIDNewItem, lpNewItem);
	fflush(stdout);
	return 1;
}
