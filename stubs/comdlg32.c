/* Stand-in for Windows' comdlg32.dll, built with gcc: GetOpenFileNameW hands the dialog to the host
   (which registers a callback with SetDialogHost and may wait, as a modal dialog does) and writes the
   answer into lpstrFile as the real dialog does: UTF-16, at most nMaxFile characters with the null.
   It answers nonzero for a choice and 0 for a cancel. */
#include <stdint.h>

typedef uint16_t wchar16;

/* Same field order and types as the OPENFILENAMEW the plug-in marshals. */
typedef struct {
    int lStructSize;
    void *hwndOwner, *hInstance;
    const wchar16 *lpstrFilter, *lpstrCustomFilter;
    int nMaxCustFilter, nFilterIndex;
    wchar16 *lpstrFile;
    int nMaxFile;
    const wchar16 *lpstrFileTitle;
    int nMaxFileTitle;
    const wchar16 *lpstrInitialDir, *lpstrTitle;
    int Flags;
    short nFileOffset, nFileExtension;
    const wchar16 *lpstrDefExt;
    void *lCustData, *lpfnHook;
    const wchar16 *lpTemplateName;
    void *pvReserved;
    int dwReserved, FlagsEx;
} OPENFILENAMEW;

/* Gets the dialog's title and filter; returns the chosen path, or 0 for a cancel. */
typedef const wchar16 *(*DialogHost)(const wchar16 *title, const wchar16 *filter);

static DialogHost host;

void SetDialogHost(DialogHost callback) { host = callback; }

int GetOpenFileNameW(OPENFILENAMEW *ofn)
{
    if (!host || !ofn->lpstrFile || ofn->nMaxFile <= 0) return 0;
    const wchar16 *chosen = host(ofn->lpstrTitle, ofn->lpstrFilter);
    if (!chosen) return 0;
    int n = 0;
    for (; chosen[n] && n < ofn->nMaxFile - 1; n++) ofn->lpstrFile[n] = chosen[n];
    ofn->lpstrFile[n] = 0;
    return 1;
}
