/*
 * Stand-in for the native run library (GenEDITS.dll): the real one interprets each edit's logic,
 * and can't be had here. This one does not interpret EditLogic. In its place it applies one rule:
 * an edit fails on a record when a field that it references (EE_EditFieldsPivot) is blank.
 *
 * RunEDITS reads the metafile (an SQLite database) and the data file (one record a line, fields
 * at StartPos for FieldLength in the named layout), runs every edit of the given edit sets once
 * on each record in the range, honours the suppress and skip-if-empty options, and writes the
 * run's error database, "EDITS Databases/errors.db" beside this library, which the program reads
 * for the Word report. For a Text report it also writes the report and summary files itself.
 * It has no warnings, skip messages or syntax errors, and ignores skipIfFailed, the counts-only
 * flag and the detailed error limit. Only the functions that the program calls are here.
 * Built by the program's project with gcc against the system SQLite into libGenEDITS.dll.so.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <libgen.h>
#include <sqlite3.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define MAX_MESSAGES 100
#define MAX_PAIRS 40
#define MAX_SORTED 5
#define STATUS_RUNNING 1
#define STATUS_COMPLETED 2
#define STATUS_FAILED 4

typedef struct {
    const char *editSetTag;
    const char *editTag;
    int suppressEdit;
    int skipIfEmpty;
    int skipIfFailed;
    int noSkipsOverride;
} EditOption;

typedef struct {
    const char *reportFileName;
    const char *summaryFileName;
    const char *title;
    const char *subtitle;
    int reportFormat;
    int reportStyle;
    int linesPerPage;
    int startRecord;
    int endRecord;
    int omitZeroCountsFromSummary;
} ReportOption;

typedef void (*ProgressCallback)(void *owner, int record_number, int num_records_in_file,
                                 int total_error_records, int total_error_messages, double timeRemaining);

typedef struct {
    int number;
    char *name;
    char *type;
    int start;
    int length;
} Field;

typedef struct {
    char *tag;
    char *name;
    char *message;
    int msgnum;
    int *fields; /* indexes into the layout's fields, in field order */
    int nfields;
    int suppress;
    int skipEmpty;
    int errors, skips, suppressed;
} Edit;

static int run_status = 0;
static char *messages[MAX_MESSAGES];
static int message_count = 0;

static void add_message(const char *fmt, ...)
{
    va_list args;
    if (message_count >= MAX_MESSAGES)
        return;
    va_start(args, fmt);
    if (vasprintf(&messages[message_count], fmt, args) >= 0)
        message_count++;
    va_end(args);
}

int Initialize_API(void)
{
    return 0;
}

const char *GetLibraryVersion(void)
{
    return "stand-in 1.0 (blank referenced field fails)";
}

int GetEDITSRunStatus(void)
{
    return run_status;
}

int GetErrorMessageCount(void)
{
    return message_count;
}

int GetErrorMessage(int index, char *buffer, int buffer_length)
{
    if (index < 0 || index >= message_count || buffer == NULL || buffer_length < 1)
        return -1;
    strncpy(buffer, messages[index], buffer_length - 1);
    buffer[buffer_length - 1] = '\0';
    return 0;
}

static char *dup_column(sqlite3_stmt *st, int col)
{
    const unsigned char *text = sqlite3_column_text(st, col);
    return strdup(text ? (const char *)text : "");
}

static int load_layout(sqlite3 *db, const char *layoutTag, Field **fields, int *nfields)
{
    sqlite3_stmt *st;
    const char *sql = "SELECT f.FieldNumber, f.FieldName, f.DataType, p.StartPos, f.FieldLength "
                      "FROM EE_LayoutFieldsPivot p JOIN EE_Fields f ON p.FieldPKey = f.PKey "
                      "JOIN EE_Layouts l ON p.LayoutPKey = l.PKey WHERE l.LayoutTag = ? ORDER BY p.StartPos";
    if (sqlite3_prepare_v2(db, sql, -1, &st, NULL) != SQLITE_OK)
        return -1;
    sqlite3_bind_text(st, 1, layoutTag, -1, SQLITE_STATIC);
    while (sqlite3_step(st) == SQLITE_ROW) {
        *fields = realloc(*fields, (*nfields + 1) * sizeof(Field));
        Field *f = &(*fields)[(*nfields)++];
        f->number = sqlite3_column_int(st, 0);
        f->name = dup_column(st, 1);
        f->type = dup_column(st, 2);
        f->start = sqlite3_column_int(st, 3);
        f->length = sqlite3_column_int(st, 4);
    }
    return sqlite3_finalize(st) == SQLITE_OK ? 0 : -1;
}

static int field_index(Field *fields, int nfields, int number)
{
    for (int i = 0; i < nfields; i++)
        if (fields[i].number == number)
            return i;
    return -1;
}

static int compare_edits(const void *a, const void *b)
{
    return strcasecmp(((const Edit *)a)->name, ((const Edit *)b)->name);
}

/* Adds the edits of one edit set that are not in the list yet, with their layout fields. */
static int load_edits(sqlite3 *db, const char *editSetTag, Field *fields, int nfields, Edit **edits, int *nedits)
{
    sqlite3_stmt *st, *fst;
    const char *sql = "SELECT a.PKey, a.EditTag, a.EditName, c.PKey, c.Message FROM EE_Edits a "
                      "JOIN EE_EditSetEditsPivot b ON a.PKey = b.EditPKey JOIN EE_EditSets s ON b.EditSetPKey = s.PKey "
                      "LEFT JOIN EE_Messages c ON a.MessagePKey = c.PKey WHERE s.EditSetTag = ?";
    const char *fsql = "SELECT f.FieldNumber FROM EE_EditFieldsPivot p JOIN EE_Fields f ON p.FieldPKey = f.PKey "
                       "WHERE p.EditPKey = ? ORDER BY p.FieldOrder";
    if (sqlite3_prepare_v2(db, sql, -1, &st, NULL) != SQLITE_OK)
        return -1;
    if (sqlite3_prepare_v2(db, fsql, -1, &fst, NULL) != SQLITE_OK) {
        sqlite3_finalize(st);
        return -1;
    }
    sqlite3_bind_text(st, 1, editSetTag, -1, SQLITE_STATIC);
    while (sqlite3_step(st) == SQLITE_ROW) {
        const char *tag = (const char *)sqlite3_column_text(st, 1);
        int known = 0;
        for (int i = 0; i < *nedits; i++)
            known |= strcmp((*edits)[i].tag, tag ? tag : "") == 0;
        if (known)
            continue;
        *edits = realloc(*edits, (*nedits + 1) * sizeof(Edit));
        Edit *e = &(*edits)[(*nedits)++];
        memset(e, 0, sizeof(*e));
        e->tag = dup_column(st, 1);
        e->name = dup_column(st, 2);
        e->msgnum = sqlite3_column_int(st, 3);
        e->message = dup_column(st, 4);
        sqlite3_reset(fst);
        sqlite3_bind_int(fst, 1, sqlite3_column_int(st, 0));
        while (sqlite3_step(fst) == SQLITE_ROW) {
            int index = field_index(fields, nfields, sqlite3_column_int(fst, 0));
            if (index < 0)
                continue; /* not in this layout: nothing to read */
            e->fields = realloc(e->fields, (e->nfields + 1) * sizeof(int));
            e->fields[e->nfields++] = index;
        }
    }
    sqlite3_finalize(fst);
    return sqlite3_finalize(st) == SQLITE_OK ? 0 : -1;
}

/* The field's text in the record; a short line reads as blanks. */
static char *field_value(const char *line, size_t len, const Field *f)
{
    char *value = malloc(f->length + 1);
    for (int i = 0; i < f->length; i++) {
        size_t pos = (size_t)f->start + i;
        value[i] = pos < len ? line[pos] : ' ';
    }
    value[f->length] = '\0';
    return value;
}

static int is_blank(const char *value)
{
    return value[strspn(value, " \t")] == '\0';
}

static sqlite3_stmt *prepare(sqlite3 *db, const char *sql)
{
    sqlite3_stmt *st = NULL;
    sqlite3_prepare_v2(db, sql, -1, &st, NULL);
    return st;
}

static void insert_pair(sqlite3_stmt *st, const char *key, const char *value)
{
    sqlite3_reset(st);
    sqlite3_bind_text(st, 1, key, -1, SQLITE_TRANSIENT);
    sqlite3_bind_text(st, 2, value, -1, SQLITE_TRANSIENT);
    sqlite3_step(st);
}

/* Creates errors.db anew in "EDITS Databases" beside this library. */
static sqlite3 *create_error_database(void)
{
    Dl_info info;
    char *self, *dbpath;
    sqlite3 *db = NULL;
    if (dladdr((void *)create_error_database, &info) == 0 || info.dli_fname == NULL)
        return NULL;
    self = strdup(info.dli_fname);
    if (asprintf(&dbpath, "%s/EDITS Databases", dirname(self)) < 0) {
        free(self);
        return NULL;
    }
    free(self);
    if (mkdir(dbpath, 0755) != 0 && errno != EEXIST) {
        add_message("The folder '%s' could not be created: %s", dbpath, strerror(errno));
        free(dbpath);
        return NULL;
    }
    char *file;
    if (asprintf(&file, "%s/errors.db", dbpath) >= 0) {
        unlink(file);
        if (sqlite3_open(file, &db) != SQLITE_OK) {
            add_message("The error database '%s' could not be written: %s", file, sqlite3_errmsg(db));
            sqlite3_close(db);
            db = NULL;
        }
        free(file);
    }
    free(dbpath);
    if (db == NULL)
        return NULL;

    char columns[4096] = "recnum INTEGER NOT NULL";
    for (int i = 1; i <= MAX_PAIRS; i++) {
        size_t used = strlen(columns);
        snprintf(columns + used, sizeof(columns) - used, ", name%d TEXT NOT NULL, value%d TEXT NOT NULL", i, i);
    }
    char *errorrecs;
    if (asprintf(&errorrecs, "CREATE TABLE errorrecs (%s);", columns) < 0)
        errorrecs = NULL;
    const char *schema =
        "CREATE TABLE editrun (key TEXT NOT NULL, value TEXT NOT NULL);"
        "CREATE TABLE sortedrecidentifiers (sortedid0 TEXT NOT NULL, sortedid1 TEXT NOT NULL, sortedid2 TEXT NOT NULL,"
        " sortedid3 TEXT NOT NULL, sortedid4 TEXT NOT NULL);"
        "CREATE TABLE editfailures (failededitid INTEGER NOT NULL, recnum INTEGER NOT NULL, editname TEXT NOT NULL);"
        "CREATE TABLE editerrors (msgnum INTEGER NOT NULL, failededitid INTEGER NOT NULL, msg TEXT NOT NULL, msg_type TEXT NOT NULL);"
        "CREATE TABLE editfields (failededitid INTEGER NOT NULL, field_title TEXT NOT NULL, field_value TEXT NOT NULL,"
        " field_column_num INTEGER NOT NULL, data_type TEXT NOT NULL);"
        "CREATE TABLE editsummaries (editname TEXT NOT NULL, errors INTEGER NOT NULL, warns INTEGER NOT NULL,"
        " skips INTEGER NOT NULL, error_messages INTEGER NOT NULL, warning_messages INTEGER NOT NULL,"
        " skipped INTEGER NOT NULL, suppressed INTEGER NOT NULL, syntax_error INTEGER NOT NULL);";
    if (errorrecs == NULL || sqlite3_exec(db, schema, NULL, NULL, NULL) != SQLITE_OK
        || sqlite3_exec(db, errorrecs, NULL, NULL, NULL) != SQLITE_OK) {
        add_message("The error database could not be written: %s", sqlite3_errmsg(db));
        sqlite3_close(db);
        db = NULL;
    }
    free(errorrecs);
    return db;
}

static void write_summary(const char *fileName, const ReportOption *report, const char *dataFile,
                          Edit *edits, int nedits)
{
    FILE *out = fopen(fileName, "w");
    int errors = 0, skips = 0, suppressed = 0;
    if (out == NULL) {
        add_message("The summary file '%s' could not be written: %s", fileName, strerror(errno));
        return;
    }
    fprintf(out, "%s\n%s\nSummary of %s\n\n", report->title ? report->title : "",
            report->subtitle ? report->subtitle : "", dataFile);
    fprintf(out, "%-40s %8s %8s %8s %8s %8s %10s\n", "Edit Name", "Errors", "Err Msgs", "Warnings",
            "Wrn Msgs", "Skips", "Suppressed");
    for (int i = 0; i < nedits; i++) {
        Edit *e = &edits[i];
        if (report->omitZeroCountsFromSummary && e->errors == 0 && e->skips == 0)
            continue;
        fprintf(out, "%-40s %8d %8d %8d %8d %8d %10d\n", e->name, e->errors, e->errors, 0, 0, e->skips, e->suppressed);
        errors += e->errors;
        skips += e->skips;
        suppressed += e->suppressed;
    }
    fprintf(out, "%-40s %8d %8d %8d %8d %8d %10d\n", "Totals", errors, errors, 0, 0, skips, suppressed);
    fclose(out);
}

int RunEDITS(const char *configFileName, const char *dataFile, const char *metafileSourceName,
             const char *metafileDisplayName, const char *layoutTag, const char **editsetTags, int numEditSets,
             const int *recordIdentifierFieldTags, int numRecordIdentifiers, const int *sortedIdentifierFieldTags,
             int numSortedIdentifiers, int global_edit_options, const EditOption *editOptions, int numEditOptions,
             int startRecord, int endRecord, unsigned char omitZeroCounts, int detailedErrorLimit,
             ReportOption reportOption, ProgressCallback callback)
{
    sqlite3 *meta = NULL, *db = NULL;
    FILE *data = NULL;
    Field *fields = NULL;
    Edit *edits = NULL;
    int nfields = 0, nedits = 0;
    (void)configFileName; (void)omitZeroCounts; (void)detailedErrorLimit;

    for (int i = 0; i < message_count; i++)
        free(messages[i]);
    message_count = 0;
    run_status = STATUS_RUNNING;

    if (sqlite3_open_v2(metafileSourceName ? metafileSourceName : "", &meta, SQLITE_OPEN_READONLY, NULL) != SQLITE_OK
        || load_layout(meta, layoutTag ? layoutTag : "", &fields, &nfields) != 0) {
        add_message("The metafile '%s' could not be read: %s", metafileSourceName ? metafileSourceName : "",
                    sqlite3_errmsg(meta));
        goto failed;
    }
    if (nfields == 0) {
        add_message("The record layout '%s' was not found in the metafile.", layoutTag ? layoutTag : "");
        goto failed;
    }
    for (int i = 0; i < numEditSets; i++) {
        if (load_edits(meta, editsetTags[i], fields, nfields, &edits, &nedits) != 0) {
            add_message("The edits of edit set '%s' could not be read: %s", editsetTags[i], sqlite3_errmsg(meta));
            goto failed;
        }
    }
    if (nedits > 1)
        qsort(edits, nedits, sizeof(Edit), compare_edits);
    for (int i = 0; i < nedits; i++) {
        Edit *e = &edits[i];
        const EditOption *opt = NULL;
        for (int j = 0; j < numEditOptions && opt == NULL; j++)
            if (editOptions[j].editTag && strcmp(editOptions[j].editTag, e->tag) == 0)
                opt = &editOptions[j];
        e->suppress = opt && opt->suppressEdit;
        e->skipEmpty = (opt && opt->skipIfEmpty) || ((global_edit_options & 1) && !(opt && opt->noSkipsOverride));
    }
    if ((data = fopen(dataFile ? dataFile : "", "r")) == NULL) {
        add_message("The data file '%s' could not be opened: %s", dataFile ? dataFile : "", strerror(errno));
        goto failed;
    }
    if ((db = create_error_database()) == NULL)
        goto failed;

    /* The identifying pairs: the record identifiers, then sorted fields not among them. */
    int pairs[MAX_PAIRS], npairs = 0;
    char sorted[MAX_SORTED][16] = {"", "", "", "", ""};
    for (int i = 0; i < numRecordIdentifiers + numSortedIdentifiers; i++) {
        int isSorted = i >= numRecordIdentifiers;
        int number = isSorted ? sortedIdentifierFieldTags[i - numRecordIdentifiers] : recordIdentifierFieldTags[i];
        int index = field_index(fields, nfields, number), pair = -1;
        if (index < 0)
            continue;
        for (int j = 0; j < npairs && pair < 0; j++)
            if (pairs[j] == index)
                pair = j;
        if (pair < 0 && npairs < MAX_PAIRS) {
            pair = npairs;
            pairs[npairs++] = index;
        }
        int slot = i - numRecordIdentifiers;
        if (isSorted && pair >= 0 && slot < MAX_SORTED)
            snprintf(sorted[slot], sizeof(sorted[slot]), "value%d", pair + 1);
    }

    sqlite3_exec(db, "BEGIN", NULL, NULL, NULL);
    sqlite3_stmt *sortedSt = prepare(db, "INSERT INTO sortedrecidentifiers VALUES (?, ?, ?, ?, ?)");
    for (int i = 0; i < MAX_SORTED; i++)
        sqlite3_bind_text(sortedSt, i + 1, sorted[i], -1, SQLITE_STATIC);
    sqlite3_step(sortedSt);
    sqlite3_finalize(sortedSt);

    char insertRec[2048] = "INSERT INTO errorrecs VALUES (?";
    for (int i = 0; i < 2 * MAX_PAIRS; i++)
        strcat(insertRec, ", ?");
    strcat(insertRec, ")");
    sqlite3_stmt *recSt = prepare(db, insertRec);
    sqlite3_stmt *failSt = prepare(db, "INSERT INTO editfailures VALUES (?, ?, ?)");
    sqlite3_stmt *errSt = prepare(db, "INSERT INTO editerrors VALUES (?, ?, ?, 'E')");
    sqlite3_stmt *fieldSt = prepare(db, "INSERT INTO editfields VALUES (?, ?, ?, ?, ?)");

    char *body = NULL;
    size_t bodySize = 0;
    FILE *out = open_memstream(&body, &bodySize);
    char *line = NULL;
    size_t lineCap = 0;
    ssize_t len;
    int recnum = 0, processed = 0, errorRecords = 0, errorMessages = 0, failureId = 0;
    int total = endRecord - startRecord + 1;
    while ((len = getline(&line, &lineCap, data)) >= 0 && recnum <= endRecord) {
        while (len > 0 && (line[len - 1] == '\n' || line[len - 1] == '\r'))
            line[--len] = '\0';
        if (recnum++ < startRecord)
            continue;
        char **values = malloc(nfields * sizeof(char *));
        for (int i = 0; i < nfields; i++)
            values[i] = field_value(line, (size_t)len, &fields[i]);
        int recordFailed = 0;
        for (int i = 0; i < nedits; i++) {
            Edit *e = &edits[i];
            int blanks = 0;
            if (e->suppress) {
                e->suppressed++;
                continue;
            }
            for (int j = 0; j < e->nfields; j++)
                blanks += is_blank(values[e->fields[j]]);
            if (blanks == 0)
                continue;
            if (e->skipEmpty && blanks == e->nfields) {
                e->skips++;
                continue;
            }
            if (!recordFailed) {
                recordFailed = 1;
                errorRecords++;
                sqlite3_reset(recSt);
                sqlite3_bind_int(recSt, 1, recnum - 1);
                fprintf(out, "----------------------------------------\nRecord #%d\n", recnum);
                for (int p = 0; p < MAX_PAIRS; p++) {
                    sqlite3_bind_text(recSt, 2 * p + 2, p < npairs ? fields[pairs[p]].name : "", -1, SQLITE_STATIC);
                    sqlite3_bind_text(recSt, 2 * p + 3, p < npairs ? values[pairs[p]] : "", -1, SQLITE_STATIC);
                    if (p < npairs)
                        fprintf(out, "  %s: %s\n", fields[pairs[p]].name, values[pairs[p]]);
                }
                sqlite3_step(recSt);
            }
            e->errors++;
            errorMessages++;
            failureId++;
            sqlite3_reset(failSt);
            sqlite3_bind_int(failSt, 1, failureId);
            sqlite3_bind_int(failSt, 2, recnum - 1);
            sqlite3_bind_text(failSt, 3, e->name, -1, SQLITE_STATIC);
            sqlite3_step(failSt);
            sqlite3_reset(errSt);
            sqlite3_bind_int(errSt, 1, e->msgnum);
            sqlite3_bind_int(errSt, 2, failureId);
            sqlite3_bind_text(errSt, 3, e->message, -1, SQLITE_STATIC);
            sqlite3_step(errSt);
            fprintf(out, "  Edit: %s\n    Error: %s\n", e->name, e->message);
            for (int j = 0; j < e->nfields; j++) {
                Field *f = &fields[e->fields[j]];
                sqlite3_reset(fieldSt);
                sqlite3_bind_int(fieldSt, 1, failureId);
                sqlite3_bind_text(fieldSt, 2, f->name, -1, SQLITE_STATIC);
                sqlite3_bind_text(fieldSt, 3, values[e->fields[j]], -1, SQLITE_STATIC);
                sqlite3_bind_int(fieldSt, 4, f->start + 1);
                sqlite3_bind_text(fieldSt, 5, f->type, -1, SQLITE_STATIC);
                sqlite3_step(fieldSt);
                fprintf(out, "    %s: '%s'\n", f->name, values[e->fields[j]]);
            }
        }
        for (int i = 0; i < nfields; i++)
            free(values[i]);
        free(values);
        processed++;
        if (callback)
            callback(NULL, processed, total, errorRecords, errorMessages, 0.0);
    }
    free(line);
    fclose(out);
    sqlite3_finalize(recSt);
    sqlite3_finalize(failSt);
    sqlite3_finalize(errSt);
    sqlite3_finalize(fieldSt);

    sqlite3_stmt *sumSt = prepare(db, "INSERT INTO editsummaries VALUES (?, ?, 0, ?, ?, 0, 0, ?, 0)");
    for (int i = 0; i < nedits; i++) {
        sqlite3_reset(sumSt);
        sqlite3_bind_text(sumSt, 1, edits[i].name, -1, SQLITE_STATIC);
        sqlite3_bind_int(sumSt, 2, edits[i].errors);
        sqlite3_bind_int(sumSt, 3, edits[i].skips);
        sqlite3_bind_int(sumSt, 4, edits[i].errors);
        sqlite3_bind_int(sumSt, 5, edits[i].suppressed);
        sqlite3_step(sumSt);
    }
    sqlite3_finalize(sumSt);

    char *setList = strdup(""), *count, date[32];
    for (int i = 0; i < numEditSets; i++) {
        char *next;
        if (asprintf(&next, "%s%s%s", setList, i ? ", " : "", editsetTags[i]) >= 0) {
            free(setList);
            setList = next;
        }
    }
    time_t now = time(NULL);
    strftime(date, sizeof(date), "%Y-%m-%d %H:%M:%S", localtime(&now));
    if (asprintf(&count, "%d", processed) < 0)
        count = NULL;
    const char *facts[][2] = {
        {"Metafile", metafileDisplayName ? metafileDisplayName : ""}, {"Data File", dataFile},
        {"Layout", layoutTag}, {"Edit Sets", setList}, {"Records Processed", count ? count : ""}, {"Run Date", date}};
    sqlite3_stmt *runSt = prepare(db, "INSERT INTO editrun VALUES (?, ?)");
    for (size_t i = 0; i < sizeof(facts) / sizeof(facts[0]); i++)
        insert_pair(runSt, facts[i][0], facts[i][1]);
    sqlite3_finalize(runSt);
    if (sqlite3_exec(db, "COMMIT", NULL, NULL, NULL) != SQLITE_OK) {
        add_message("The error database could not be written: %s", sqlite3_errmsg(db));
        run_status = STATUS_FAILED;
    }

    if (reportOption.reportFormat == 0 && run_status != STATUS_FAILED) {
        FILE *report = fopen(reportOption.reportFileName ? reportOption.reportFileName : "", "w");
        if (report == NULL) {
            add_message("The report file '%s' could not be written: %s",
                        reportOption.reportFileName ? reportOption.reportFileName : "", strerror(errno));
        } else {
            fprintf(report, "%s\n%s\n----------------------------------------\n",
                    reportOption.title ? reportOption.title : "", reportOption.subtitle ? reportOption.subtitle : "");
            for (size_t i = 0; i < sizeof(facts) / sizeof(facts[0]); i++)
                fprintf(report, "%25s - %s\n", facts[i][0], facts[i][1]);
            fwrite(body, 1, bodySize, report);
            fprintf(report, "----------------------------------------\n*** END OF REPORT ***\n");
            fclose(report);
        }
        write_summary(reportOption.summaryFileName ? reportOption.summaryFileName : "", &reportOption,
                      dataFile, edits, nedits);
    }
    free(body);
    free(setList);
    free(count);
    if (run_status != STATUS_FAILED)
        run_status = STATUS_COMPLETED;
    goto done;

failed:
    run_status = STATUS_FAILED;
done:
    if (data)
        fclose(data);
    sqlite3_close(db);
    sqlite3_close(meta);
    for (int i = 0; i < nfields; i++) {
        free(fields[i].name);
        free(fields[i].type);
    }
    free(fields);
    for (int i = 0; i < nedits; i++) {
        free(edits[i].tag);
        free(edits[i].name);
        free(edits[i].message);
        free(edits[i].fields);
    }
    free(edits);
    return run_status == STATUS_COMPLETED ? 0 : -1;
}
