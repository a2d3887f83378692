/*
 * Stand-in for the native metafile engine library (EditEngine.dll), which can't be had here.
 *
 * A metafile is an SQLite database. This library opens one per Edit_Initialize call and runs
 * the program's SQL on it as written, through named cursors: a cursor holds the whole result of
 * its query and a current row, and values are read from that row by column name, as text or as
 * an int. Only the functions that the program calls are here; each returns 0 for success.
 * Built by the program's project with gcc against the system SQLite into libEditEngine.dll.so.
 */
#include <sqlite3.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAX_METAFILES 32
#define MAX_CURSORS 16

typedef struct {
    char *name;
    char **table; /* sqlite3_get_table result: the column names, then the rows */
    int rows;
    int cols;
    int current;
} Cursor;

typedef struct {
    sqlite3 *db;
    Cursor cursors[MAX_CURSORS];
} Metafile;

static Metafile metafiles[MAX_METAFILES];

static Metafile *get_metafile(int id)
{
    if (id < 0 || id >= MAX_METAFILES || metafiles[id].db == NULL)
        return NULL;
    return &metafiles[id];
}

static Cursor *find_cursor(Metafile *mf, const char *name)
{
    for (int i = 0; mf && name && i < MAX_CURSORS; i++)
        if (mf->cursors[i].name && strcmp(mf->cursors[i].name, name) == 0)
            return &mf->cursors[i];
    return NULL;
}

static void close_cursor(Cursor *c)
{
    sqlite3_free_table(c->table);
    free(c->name);
    memset(c, 0, sizeof(*c));
}

/* The current row's value of the named column ("" for NULL), or NULL with no such column or row. */
static const char *current_value(int id, const char *cursorName, const char *column)
{
    Cursor *c = find_cursor(get_metafile(id), cursorName);
    if (c == NULL || column == NULL || c->current >= c->rows)
        return NULL;
    for (int col = 0; col < c->cols; col++) {
        if (strcasecmp(c->table[col], column) == 0) {
            const char *value = c->table[(c->current + 1) * c->cols + col];
            return value ? value : "";
        }
    }
    return NULL;
}

int Edit_Initialize(int *metafileID, const char *fileName, char *buffer, int mode, int *msgNum)
{
    (void)mode;
    for (int id = 0; id < MAX_METAFILES; id++) {
        if (metafiles[id].db != NULL)
            continue;
        sqlite3 *db = NULL;
        /* A file that is not a database opens lazily, so one query proves it. */
        if (sqlite3_open_v2(fileName, &db, SQLITE_OPEN_READWRITE, NULL) != SQLITE_OK
            || sqlite3_exec(db, "SELECT count(*) FROM sqlite_master", NULL, NULL, NULL) != SQLITE_OK) {
            sqlite3_close(db);
            *msgNum = 1;
            return -1;
        }
        metafiles[id].db = db;
        *metafileID = id;
        *msgNum = 0;
        if (buffer) {
            const char *slash = strrchr(fileName, '/');
            const char *name = slash ? slash + 1 : fileName;
            /* The caller's buffer holds 100 characters. */
            strncpy(buffer, name, 99);
            buffer[99] = '\0';
        }
        return 0;
    }
    *msgNum = 1;
    return -1;
}

int Ew_BeginTrans(int metafileID)
{
    Metafile *mf = get_metafile(metafileID);
    return mf && sqlite3_exec(mf->db, "BEGIN", NULL, NULL, NULL) == SQLITE_OK ? 0 : -1;
}

int Ew_CommitTrans(int metafileID)
{
    Metafile *mf = get_metafile(metafileID);
    return mf && sqlite3_exec(mf->db, "COMMIT", NULL, NULL, NULL) == SQLITE_OK ? 0 : -1;
}

int Edit_OpenCursor(int metafileID, const char *cursorName, const char *sql)
{
    Metafile *mf = get_metafile(metafileID);
    if (mf == NULL || cursorName == NULL)
        return -1;
    Cursor *c = find_cursor(mf, cursorName);
    if (c != NULL)
        close_cursor(c);
    for (int i = 0; c == NULL && i < MAX_CURSORS; i++)
        if (mf->cursors[i].name == NULL)
            c = &mf->cursors[i];
    if (c == NULL)
        return -1;
    if (sqlite3_get_table(mf->db, sql, &c->table, &c->rows, &c->cols, NULL) != SQLITE_OK)
        return -1;
    c->name = strdup(cursorName);
    c->current = 0;
    return 0;
}

int Edit_CursorRowCount(int metafileID, const char *cursorName, int *rowCount)
{
    Cursor *c = find_cursor(get_metafile(metafileID), cursorName);
    if (c == NULL)
        return -1;
    *rowCount = c->rows;
    return 0;
}

int Edit_CursorNext(int metafileID, const char *cursorName)
{
    Cursor *c = find_cursor(get_metafile(metafileID), cursorName);
    if (c == NULL || c->current >= c->rows)
        return -1;
    c->current++;
    return 0;
}

int Edit_CloseCursor(int metafileID, const char *cursorName)
{
    Cursor *c = find_cursor(get_metafile(metafileID), cursorName);
    if (c == NULL)
        return -1;
    close_cursor(c);
    return 0;
}

int Edit_GetCursorDataByName(int metafileID, const char *cursorName, const char *column, char *buffer, int length)
{
    const char *value = current_value(metafileID, cursorName, column);
    if (value == NULL || buffer == NULL || length < 1)
        return -1;
    strncpy(buffer, value, length - 1);
    buffer[length - 1] = '\0';
    return 0;
}

int Edit_GetCursorIntByName(int metafileID, const char *cursorName, const char *column, int *value)
{
    const char *text = current_value(metafileID, cursorName, column);
    if (text == NULL)
        return -1;
    *value = atoi(text);
    return 0;
}

int Edit_GetCursorDataSizeByNumber(int metafileID, const char *cursorName, int columnNumber, int *size)
{
    Cursor *c = find_cursor(get_metafile(metafileID), cursorName);
    if (c == NULL || columnNumber < 1 || columnNumber > c->cols || c->current >= c->rows)
        return -1;
    const char *value = c->table[(c->current + 1) * c->cols + columnNumber - 1];
    *size = (value ? (int)strlen(value) : 0) + 1;
    return 0;
}
