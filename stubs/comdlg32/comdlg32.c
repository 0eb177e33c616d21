/*
 * Stand-in for the Windows common file dialogs (comdlg32): GetOpenFileNameW and GetSaveFileNameW show no window;
 * they are answered by the host through comdlg32_answer (the player's "pick PATHS" or "pick cancel").
 * A dialog opened with no answer given is cancelled. Built as libcomdlg32.so by the player's project.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;

typedef struct
{
    uint32_t lStructSize;
    void *hwndOwner;
    void *hInstance;
    const WCHAR *lpstrFilter;
    WCHAR *lpstrCustomFilter;
    uint32_t nMaxCustFilter;
    uint32_t nFilterIndex;
    WCHAR *lpstrFile;
    uint32_t nMaxFile;
    WCHAR *lpstrFileTitle;
    uint32_t nMaxFileTitle;
    const WCHAR *lpstrInitialDir;
    const WCHAR *lpstrTitle;
    uint32_t Flags;
    uint16_t nFileOffset;
    uint16_t nFileExtension;
    const WCHAR *lpstrDefExt;
    intptr_t lCustData;
    void *lpfnHook;
    const WCHAR *lpTemplateName;
    void *pvReserved;
    uint32_t dwReserved;
    uint32_t FlagsEx;
} OPENFILENAMEW;

#define OFN_ALLOWMULTISELECT 0x00000200u
#define FNERR_BUFFERTOOSMALL 0x3003u

static WCHAR *answer;      /* ';'-separated paths; NULL when the next dialog is to be cancelled */
static uint32_t last_error;

static size_t wide_length(const WCHAR *text)
{
    size_t length = 0;
    while (text != NULL && text[length] != 0)
    {
        length++;
    }
    return length;
}

void comdlg32_answer(const WCHAR *paths)
{
    free(answer);
    answer = NULL;
    if (paths != NULL)
    {
        size_t length = wide_length(paths);
        answer = calloc(length + 1, sizeof(WCHAR));
        memcpy(answer, paths, length * sizeof(WCHAR));
    }
}

uint32_t CommDlgExtendedError(void)
{
    return last_error;
}

/* Writes the chosen paths into lpstrFile: one full path, or the folder and then each file name (Explorer style). */
static int answer_dialog(OPENFILENAMEW *dialog, int save)
{
    WCHAR *chosen = answer;
    answer = NULL;
    last_error = 0;
    if (chosen == NULL || chosen[0] == 0)
    {
        free(chosen);
        return 0;
    }

    size_t length = wide_length(chosen);
    size_t count = 1;
    for (size_t i = 0; i < length; i++)
    {
        if (chosen[i] == ';')
        {
            count++;
        }
    }

    if (save || count == 1 || !(dialog->Flags & OFN_ALLOWMULTISELECT))
    {
        size_t end = 0;
        while (end < length && chosen[end] != ';')
        {
            end++;
        }

        size_t name = end;
        while (name > 0 && chosen[name - 1] != '/' && chosen[name - 1] != '\\')
        {
            name--;
        }

        int has_extension = 0;
        for (size_t i = name; i < end; i++)
        {
            has_extension |= chosen[i] == '.';
        }

        size_t extension_length = save && !has_extension ? wide_length(dialog->lpstrDefExt) : 0;
        if (end + extension_length + 3 > dialog->nMaxFile)
        {
            last_error = FNERR_BUFFERTOOSMALL;
            free(chosen);
            return 0;
        }

        memcpy(dialog->lpstrFile, chosen, end * sizeof(WCHAR));
        size_t at = end;
        if (extension_length > 0)
        {
            dialog->lpstrFile[at++] = '.';
            memcpy(dialog->lpstrFile + at, dialog->lpstrDefExt, extension_length * sizeof(WCHAR));
            at += extension_length;
        }
        dialog->lpstrFile[at] = 0;
        dialog->lpstrFile[at + 1] = 0;
        dialog->nFileOffset = (uint16_t)name;
        free(chosen);
        return 1;
    }

    /* Multiple files: the folder of the first one, then every file name. */
    size_t folder = 0;
    for (size_t i = 0; i < length && chosen[i] != ';'; i++)
    {
        if (chosen[i] == '/' || chosen[i] == '\\')
        {
            folder = i;
        }
    }

    if (length + 3 > dialog->nMaxFile)
    {
        last_error = FNERR_BUFFERTOOSMALL;
        free(chosen);
        return 0;
    }

    size_t at = 0;
    memcpy(dialog->lpstrFile, chosen, folder * sizeof(WCHAR));
    at = folder;
    dialog->lpstrFile[at++] = 0;
    size_t start = 0;
    while (start <= length)
    {
        size_t end = start;
        while (end < length && chosen[end] != ';')
        {
            end++;
        }

        size_t name = end;
        while (name > start && chosen[name - 1] != '/' && chosen[name - 1] != '\\')
        {
            name--;
        }

        memcpy(dialog->lpstrFile + at, chosen + name, (end - name) * sizeof(WCHAR));
        at += end - name;
        dialog->lpstrFile[at++] = 0;
        start = end + 1;
    }

    dialog->lpstrFile[at] = 0;
    dialog->nFileOffset = (uint16_t)(folder + 1);
    free(chosen);
    return 1;
}

int GetOpenFileNameW(OPENFILENAMEW *dialog)
{
    return answer_dialog(dialog, 0);
}

int GetSaveFileNameW(OPENFILENAMEW *dialog)
{
    return answer_dialog(dialog, 1);
}
