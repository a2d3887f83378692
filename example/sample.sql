-- The example metafile: sqlite3 example/sample.smf < example/sample.sql
-- One record layout of five fields, two edit sets and four edits, each with its message.
CREATE TABLE EE_Agencies (PKey INTEGER PRIMARY KEY, AdminCode TEXT NOT NULL);
CREATE TABLE EE_Layouts (PKey INTEGER PRIMARY KEY, LayoutTag TEXT NOT NULL, LayoutName TEXT NOT NULL, AgencyPKey INTEGER NOT NULL);
CREATE TABLE EE_Fields (PKey INTEGER PRIMARY KEY, FieldName TEXT NOT NULL, FieldNumber INTEGER NOT NULL, DataType TEXT NOT NULL, FieldLength INTEGER NOT NULL);
-- StartPos counts from 0.
CREATE TABLE EE_LayoutFieldsPivot (LayoutPKey INTEGER NOT NULL, FieldPKey INTEGER NOT NULL, StartPos INTEGER NOT NULL);
CREATE TABLE EE_Messages (PKey INTEGER PRIMARY KEY, Message TEXT NOT NULL);
CREATE TABLE EE_Edits (PKey INTEGER PRIMARY KEY, EditTag TEXT NOT NULL, EditName TEXT NOT NULL, AgencyPKey INTEGER NOT NULL, MessagePKey INTEGER NOT NULL,
    LastModDate TEXT NOT NULL, Description TEXT NOT NULL, AdminNotes TEXT NOT NULL, EditLogic TEXT NOT NULL);
CREATE TABLE EE_EditSets (PKey INTEGER PRIMARY KEY, EditSetTag TEXT NOT NULL, EditSetName TEXT NOT NULL, AgencyPKey INTEGER NOT NULL);
CREATE TABLE EE_EditSetEditsPivot (EditSetPKey INTEGER NOT NULL, EditPKey INTEGER NOT NULL);
CREATE TABLE EE_EditFieldsPivot (EditPKey INTEGER NOT NULL, FieldPKey INTEGER NOT NULL, FieldOrder INTEGER NOT NULL);
CREATE TABLE EE_EditMessagesPivot (EditPKey INTEGER NOT NULL, MessagePKey INTEGER NOT NULL, EditsFunc TEXT NOT NULL);

INSERT INTO EE_Agencies VALUES (1, 'SAMPLE');

INSERT INTO EE_Layouts VALUES (1, 'PATREC', 'Patient Record', 1);
INSERT INTO EE_Fields VALUES
    (1, 'Record Type', 10, 'Text', 1),
    (2, 'Patient ID', 20, 'Digits', 8),
    (3, 'Sex', 220, 'Digits', 1),
    (4, 'Date of Birth', 240, 'Digits', 8),
    (5, 'Primary Site', 400, 'Text', 4);
INSERT INTO EE_LayoutFieldsPivot VALUES (1, 1, 0), (1, 2, 1), (1, 3, 9), (1, 4, 10), (1, 5, 18);

INSERT INTO EE_Messages VALUES
    (1, 'Sex must not be blank'),
    (2, 'Date of Birth must not be blank'),
    (3, 'Patient ID and Sex must both be given'),
    (4, 'Primary Site must not be blank');
INSERT INTO EE_Edits VALUES
    (1, 'SEX01', 'Sex (Blank)', 1, 1, '2026-01-15', 'Sex is required.', '', 'if (empty(#S"Sex")) return FAIL; return PASS;'),
    (2, 'DOB01', 'Date of Birth (Blank)', 1, 2, '2026-01-15', 'Date of Birth is required.', '', 'if (empty(#S"Date of Birth")) return FAIL; return PASS;'),
    (3, 'IDSEX', 'Patient ID, Sex (Blank)', 1, 3, '2026-02-01', 'Patient ID and Sex are required together.', 'Checks two fields.', 'if (empty(#S"Patient ID") or empty(#S"Sex")) return FAIL; return PASS;'),
    (4, 'SITE01', 'Primary Site (Blank)', 1, 4, '2026-02-01', 'Primary Site is required.', '', 'if (empty(#S"Primary Site")) return FAIL; return PASS;');
INSERT INTO EE_EditMessagesPivot VALUES (1, 1, 'E'), (2, 2, 'E'), (3, 3, 'E'), (4, 4, 'E');
-- Field order differs from field number order on purpose: Sex comes before Patient ID.
INSERT INTO EE_EditFieldsPivot VALUES (1, 3, 1), (2, 4, 1), (3, 3, 1), (3, 2, 2), (4, 5, 1);

INSERT INTO EE_EditSets VALUES (1, 'TUMOR', 'Tumor Edits', 1), (2, 'DEMOG', 'Demographic Edits', 1);
-- The Patient ID, Sex edit is in both sets.
INSERT INTO EE_EditSetEditsPivot VALUES (2, 1), (2, 2), (2, 3), (1, 3), (1, 4);
