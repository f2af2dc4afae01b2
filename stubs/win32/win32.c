/* Stand-in for the few user32/gdi32 calls of Ixrodor.Win32, which Linux lacks.
   A device context here is a small record that remembers the object selected into it. */
#include <stdlib.h>

typedef struct { void *selected; } dc_t;

static dc_t screen;

void *GetDC(void *hwnd) { return &screen; }
int ReleaseDC(void *hwnd, void *hdc) { return hdc == &screen; }
void *CreateCompatibleDC(void *hdc) { return calloc(1, sizeof(dc_t)); }
int DeleteDC(void *hdc) { if (hdc == NULL || hdc == &screen) return 0; free(hdc); return 1; }
int DeleteObject(void *ho) { return ho != NULL; }

void *SelectObject(void *hdc, void *h)
{
	dc_t *dc = hdc;
	void *old;
	if (dc == NULL) return NULL;
	old = dc->selected;
	dc->selected = h;
	return old;
}
