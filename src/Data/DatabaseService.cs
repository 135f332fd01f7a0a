using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using MyMailFinder.Models;

namespace MyMailFinder.Data;

/// <summary>
/// SQLite database service — single connection, WAL mode.
/// FTS5 full-text search.
/// </summary>
public class DatabaseService : IEmailRepository, IDisposable
{
    /// <summary>
    /// Built once in the constructor. Initialize gets the folder back by removing the "Data
    /// Source=" prefix; the leftover ";Pooling=false" sits in the file-name part, so
    /// Path.GetDirectoryName still returns the database folder.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// The one connection every method uses. It is null before Initialize and after Dispose, and
    /// EnsureConnection throws whenever it is null or not open, so no method ever opens a
    /// connection of its own.
    /// </summary>
    private SqliteConnection? _connection;
    /// <summary>
    /// Optional. When it is null, InsertAttachment still stores the row as 'Pending' but hands it
    /// to no queue, and the row waits until someone reads GetPendingAttachments.
    /// </summary>
    private Services.AttachmentProcessorService? _attachmentProcessor;

    /// <summary>
    /// Sets the attachment processor service for the background OCR queue.
    /// </summary>
    public void SetAttachmentProcessor(Services.AttachmentProcessorService processor)
    {
        // Can be set at any time after construction. Only attachments inserted after this call are
        // enqueued; rows inserted earlier stay 'Pending' in the table.
        _attachmentProcessor = processor;
    }

    /// <summary>
    /// Only builds the connection string. Nothing touches the file or the folder until Initialize
    /// runs.
    /// </summary>
    public DatabaseService(string databasePath)
    {
        // Pooling=false turns off Microsoft.Data.Sqlite connection pooling, so Close and Dispose
        // end the real connection instead of handing it back to a pool.
        _connectionString = $"Data Source={databasePath};Pooling=false";
    }

    /// <summary>
    /// Opens the connection and creates tables + indexes if they don't exist.
    /// </summary>
    public void Initialize()
    {
        // Ensure directory exists
        var dir = Path.GetDirectoryName(_connectionString.Replace("Data Source=", ""));
        // A bare file name gives an empty directory; then nothing is created and the file is
        // opened relative to the current working directory. CreateDirectory does nothing when the
        // folder is already there.
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        _connection = new SqliteConnection(_connectionString);
        // Opening creates the database file when it is missing. The connection then stays open for
        // the lifetime of the service, which is the state EnsureConnection checks on every call.
        _connection.Open();

        // WAL mode for better concurrent read performance
        ExecuteNonQuery("PRAGMA journal_mode=WAL;");
        // In WAL mode, NORMAL syncs to disk less often per commit than FULL.
        ExecuteNonQuery("PRAGMA synchronous=NORMAL;");
        ExecuteNonQuery("PRAGMA cache_size=-64000;"); // 64MB cache

        // The order matters. The FTS table and its triggers read from Emails and Attachments, and
        // MigrateSchema adds columns to all three tables and checks the index, so it has to come
        // last.
        CreateTables();
        CreateFtsIndex();
        CreateIndexes();
        // Runs on every start, not only on upgrades. Each of its steps is written so that a second
        // run finds nothing to do or fails quietly.
        MigrateSchema();
    }

    /// <summary>
    /// Checks for missing columns/tables added after initial schema and migrates them.
    /// Also verifies FTS index integrity using the built-in integrity-check command,
    /// performing a rebuild only if corruption is detected.
    /// </summary>
    private void MigrateSchema()
    {
        // Each ALTER sits in its own try because SQLite has no ADD COLUMN IF NOT EXISTS. Where the
        // column already exists, as on any database made by the current CreateTables, the
        // statement throws and the empty catch swallows it, so the next column is still tried.
        try
        {
            ExecuteNonQuery("ALTER TABLE Accounts ADD COLUMN ImapUsername TEXT NOT NULL DEFAULT '';");
        }
        catch { }

        try
        {
            // The default matches the one in CreateTables, so rows that existed before this column
            // was added read the same color as rows created later.
            ExecuteNonQuery("ALTER TABLE Accounts ADD COLUMN AccountColor TEXT NOT NULL DEFAULT '#1565C0';");
        }
        catch { }

        // ── InReplyTo & References for thread detection ────────────────────
        try
        {
            // Existing rows get an empty InReplyTo, and GetThread skips empty values when it
            // collects ids.
            ExecuteNonQuery("ALTER TABLE Emails ADD COLUMN InReplyTo TEXT NOT NULL DEFAULT '';");
        }
        catch { }

        try
        {
            // The square brackets are needed because REFERENCES is an SQL keyword; every query in
            // this class that reads the column quotes it the same way.
            ExecuteNonQuery("ALTER TABLE Emails ADD COLUMN [References] TEXT NOT NULL DEFAULT '';");
        }
        catch { }
        // ── Notes & DueDate (Quick Notes feature) ──────────────────────────
        try
        {
            // NOT NULL with an empty default lets the triggers and RebuildFtsIndex index old rows
            // without handling NULL notes.
            ExecuteNonQuery("ALTER TABLE Emails ADD COLUMN Notes   TEXT NOT NULL DEFAULT '';");
        }
        catch { }
        try
        {
            // Unlike the other added columns, DueDate has no default, so existing rows get NULL.
            // SearchWithFilter's due-date orders put those rows last.
            ExecuteNonQuery("ALTER TABLE Emails ADD COLUMN DueDate TEXT;");
        }
        catch { }

        // ── Attachment OCR columns ─────────────────────────────────────────
        try
        {
            // When this column is first added, every existing attachment becomes 'Pending', so
            // GetPendingAttachments will then hand all of them to OCR.
            ExecuteNonQuery("ALTER TABLE Attachments ADD COLUMN OcrStatus TEXT NOT NULL DEFAULT 'Pending';");
        }
        catch { }

        try
        {
            ExecuteNonQuery("ALTER TABLE Attachments ADD COLUMN OcrSeiten INTEGER NOT NULL DEFAULT 0;");
        }
        catch { }

        try
        {
            ExecuteNonQuery("ALTER TABLE Attachments ADD COLUMN OcrFehler TEXT;");
        }
        catch { }

        try
        {
            // This has to run after the OcrStatus ALTER above, because the index cannot be built
            // on a column that does not exist yet.
            ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_attachments_ocrstatus ON Attachments(OcrStatus);");
        }
        catch { }

        // ── FTS integrity check ────────────────────────────────────────────
        // Detect an old FTS structure (e.g. missing AttachmentText column)
        // by looking for a new column, or for Emails triggers that index '' for the
        // attachment columns. If so, DROP the old FTS structure and rebuild it.
        bool ftsCheckFailed = false;
        try
        {
            // sqlite_master keeps the CREATE text of each trigger in its sql column. The LIKE
            // therefore tests whether Emails_au was made by the current CreateFtsIndex, whose
            // update trigger reads the Attachments table.
            using var triggerCmd = _connection!.CreateCommand();
            triggerCmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'trigger' AND name = 'Emails_au' AND sql LIKE '%Attachments%';";
            // The check fails if either test fails, and any exception also counts as a failure,
            // for example when EmailsFts does not exist.
            ftsCheckFailed = !FtsHasColumn("AttachmentText") || Convert.ToInt64(triggerCmd.ExecuteScalar()) == 0;
        }
        catch
        {
            ftsCheckFailed = true;
        }

        if (ftsCheckFailed)
        {
            // All three Emails triggers are dropped together with the table, because
            // CreateFtsIndex uses IF NOT EXISTS and would otherwise keep the old trigger bodies
            // with their old column list.
            ExecuteNonQuery("DROP TABLE IF EXISTS EmailsFts;");
            ExecuteNonQuery("DROP TRIGGER IF EXISTS Emails_ai;");
            ExecuteNonQuery("DROP TRIGGER IF EXISTS Emails_ad;");
            ExecuteNonQuery("DROP TRIGGER IF EXISTS Emails_au;");
            // CreateFtsIndex leaves an empty external-content table, so RebuildFtsIndex has to
            // follow to fill it from Emails. The return skips the later checks because the index
            // has just been rebuilt.
            CreateFtsIndex();
            RebuildFtsIndex();
            return;
        }

        // Also detect missing Notes column
        bool notesCheckFailed = false;
        try
        {
            // Only reached when AttachmentText and the new update trigger are present; a table
            // that has those but no Notes column is dropped and rebuilt in the same way.
            notesCheckFailed = !FtsHasColumn("Notes");
        }
        catch { notesCheckFailed = true; }

        if (notesCheckFailed)
        {
            ExecuteNonQuery("DROP TABLE IF EXISTS EmailsFts;");
            ExecuteNonQuery("DROP TRIGGER IF EXISTS Emails_ai;");
            ExecuteNonQuery("DROP TRIGGER IF EXISTS Emails_ad;");
            ExecuteNonQuery("DROP TRIGGER IF EXISTS Emails_au;");
            CreateFtsIndex();
            RebuildFtsIndex();
            return;
        }

        bool isClean = true;
        try
        {
            using var checkCmd = _connection!.CreateCommand();
            // FTS5 takes commands as inserts into the hidden column that carries the table's name.
            // 'integrity-check' raises an error when it finds the index damaged, and the catch
            // turns that error into a rebuild below.
            checkCmd.CommandText = "INSERT INTO EmailsFts(EmailsFts) VALUES ('integrity-check');";
            checkCmd.ExecuteNonQuery();
        }
        catch
        {
            isClean = false;
        }

        if (!isClean)
        {
            ExecuteNonQuery("DROP TABLE IF EXISTS EmailsFts;");
            ExecuteNonQuery("DROP TRIGGER IF EXISTS Emails_ai;");
            ExecuteNonQuery("DROP TRIGGER IF EXISTS Emails_ad;");
            ExecuteNonQuery("DROP TRIGGER IF EXISTS Emails_au;");
            CreateFtsIndex();
            RebuildFtsIndex();
            return;
        }

        // FTS integrity OK — check if Emails table has data but FTS is empty (bulk import)
        try
        {
            // Reached only when the index is sound. It catches an Emails table that was filled
            // while EmailsFts held nothing, for example rows that were written without the
            // triggers.
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = @"
                    SELECT 
                        (SELECT COUNT(*) FROM Emails)   AS EmailCount,
                        (SELECT COUNT(*) FROM EmailsFts) AS FtsCount;";
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                var emailCount = reader.GetInt64(0);
                var ftsCount = reader.GetInt64(1);
                // A rebuild happens only for the exact case of rows in Emails and none in the
                // index. Example: 10 emails and 0 entries rebuilds; 10 emails and 7 entries leaves
                // the index as it is.
                if (emailCount > 0 && ftsCount == 0)
                    RebuildFtsIndex();
            }
        }
        catch (Exception) { /* FTS may not exist yet */ }

        // ── Deduplicate rows sharing the same MessageId ──────────────────────
        // Keep the Direction=1 row if one exists; else keep lowest Id.
        try
        {
            // Each MessageId group keeps one row: the lowest Id among its Direction 1 rows, or the
            // lowest Id overall when it has none. Rows with an empty MessageId are never deleted
            // here. Example: rows 4 (Direction 0), 9 and 12 (both Direction 1) share a MessageId,
            // so 9 stays and 4 and 12 go. Each delete fires Emails_ad, which removes the row's
            // index entry.
            using var dedupCmd = _connection!.CreateCommand();
            dedupCmd.CommandText = @"
                    DELETE FROM Emails
                    WHERE Id NOT IN (
                        SELECT 
                            COALESCE(
                                MIN(CASE WHEN Direction = 1 THEN Id END),
                                MIN(Id)
                            )
                        FROM Emails
                        GROUP BY MessageId
                    )
                    AND MessageId != '';";
            dedupCmd.ExecuteNonQuery();
        }
        catch (Exception) { }

        // ── Deduplicate rows with same sender, subject and sent minute ───────
        try
        {
            // Groups on sender, subject and the first 16 characters of SentDate. With the
            // round-trip "o" text that InsertEmail writes, these characters are the date plus
            // hours and minutes, so two copies a few seconds apart fall into one group. The keep
            // rule is the same as above, and rows without a SentDate are left alone.
            var sql = @"
                    DELETE FROM Emails
                    WHERE Id NOT IN (
                        SELECT
                            COALESCE(
                                MIN(CASE WHEN Direction = 1 THEN Id END),
                                MIN(Id)
                            )
                        FROM Emails
                        WHERE SentDate IS NOT NULL
                        GROUP BY
                            SenderAddress,
                            Subject,
                            SUBSTR(SentDate, 1, 16)
                    )
                    AND SentDate IS NOT NULL;";
            using var cmd2 = _connection!.CreateCommand();
            cmd2.CommandText = sql;
            cmd2.ExecuteNonQuery();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Looks the column up in the FTS table's own column list. A SELECT on an FTS column would read
    /// the content table Emails, which has no attachment columns, and so fail on every database.
    /// </summary>
    private bool FtsHasColumn(string column)
    {
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('EmailsFts') WHERE name = @Column;";
        cmd.Parameters.AddWithValue("@Column", column);
        // A missing EmailsFts gives no rows and therefore false, which both callers in
        // MigrateSchema treat as needing a rebuild.
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Rebuilds the FTS index from existing Emails data (one-time migration for bulk-imported data)
    /// </summary>
    private void RebuildFtsIndex()
    {
        // Check if OcrStatus column exists in Attachments (may be missing on very old schemas)
        bool hasOcrStatus = false;
        try
        {
            using var ocrCheck = _connection!.CreateCommand();
            // Preparing a SELECT on a missing column fails, so the catch leaves the flag false
            // without any other work.
            ocrCheck.CommandText = "SELECT OcrStatus FROM Attachments LIMIT 1;";
            ocrCheck.ExecuteScalar();
            hasOcrStatus = true;
        }
        catch { }

        // Without an OcrStatus column no attachment can count as 'Done', so AttachmentText is
        // indexed as '' for every email.
        var attachmentTextExpr = hasOcrStatus ?
            @"COALESCE((
                        SELECT GROUP_CONCAT(COALESCE(a.ExtractedText, ''), ' ')
                        FROM Attachments a
                        WHERE a.EmailId = e.Id AND a.OcrStatus = 'Done'
                    ), '')" : "''";

        // Writes one entry per Emails row with the same attachment values the triggers and
        // UpdateFtsForEmail use, since a later 'delete' must repeat exactly these values to remove
        // the tokens. It must only run on an empty EmailsFts: every caller here either has just
        // recreated the table or has found it empty.
        ExecuteNonQuery($@"
                INSERT INTO EmailsFts(rowid, Subject, BodyText, SenderName, SenderAddress,
                                      ToAddresses, AttachmentNames, AttachmentText, Notes)
                SELECT
                    e.Id,
                    e.Subject,
                    e.BodyText,
                    e.SenderName,
                    e.SenderAddress,
                    e.ToAddresses,
                    COALESCE((
                        SELECT GROUP_CONCAT(a.FileName, ' ')
                        FROM Attachments a
                        WHERE a.EmailId = e.Id
                    ), ''),
                    {attachmentTextExpr},
                    COALESCE(e.Notes, '')
                FROM Emails e;");
    }

    // ==================== Schema Creation ====================

    private void CreateTables()
    {
        // UNIQUE(EmailAddress) makes InsertAccount fail with a constraint error for an address
        // that is already stored. This column list already includes the columns MigrateSchema
        // adds, so on a new database those ALTERs fail and are ignored.
        ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS Accounts (
                    Id                  INTEGER PRIMARY KEY AUTOINCREMENT,
                    EmailAddress        TEXT    NOT NULL,
                    DisplayName         TEXT    NOT NULL DEFAULT '',
                    ImapUsername        TEXT    NOT NULL DEFAULT '',
                    ImapServer          TEXT    NOT NULL,
                    ImapPort            INTEGER NOT NULL DEFAULT 993,
                    UseSsl              INTEGER NOT NULL DEFAULT 1,
                    AuthType            INTEGER NOT NULL DEFAULT 0,
                    EncryptedCredential TEXT    NOT NULL DEFAULT '',
                    OAuthClientId       TEXT,
                    IsActive            INTEGER NOT NULL DEFAULT 1,
                    AccountColor        TEXT    NOT NULL DEFAULT '#1565C0',
                    FoldersToSync       TEXT    NOT NULL DEFAULT 'INBOX;Sent',
                    LastSyncState       TEXT    NOT NULL DEFAULT '{}',
                    CreatedAt           TEXT    NOT NULL DEFAULT (datetime('now')),
                    LastSyncAt          TEXT,
                    UNIQUE(EmailAddress)
                );");

        // The schema allows one row per MessageId and account, while InsertEmail looks MessageId
        // up across all accounts before it inserts. Notes and DueDate are not in this list;
        // MigrateSchema adds them on every database.
        ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS Emails (
                    Id                  INTEGER PRIMARY KEY AUTOINCREMENT,
                    AccountId           INTEGER NOT NULL,
                    MessageId           TEXT    NOT NULL,
                    InReplyTo           TEXT    NOT NULL DEFAULT '',
                    [References]        TEXT    NOT NULL DEFAULT '',
                    Folder              TEXT    NOT NULL DEFAULT 'INBOX',
                    SenderAddress       TEXT    NOT NULL DEFAULT '',
                    SenderName          TEXT    NOT NULL DEFAULT '',
                    ToAddresses         TEXT    NOT NULL DEFAULT '',
                    ToNames             TEXT    NOT NULL DEFAULT '',
                    CcAddresses         TEXT    NOT NULL DEFAULT '',
                    CcNames             TEXT    NOT NULL DEFAULT '',
                    Subject             TEXT    NOT NULL DEFAULT '',
                    BodyText            TEXT    NOT NULL DEFAULT '',
                    BodyHtml            TEXT    NOT NULL DEFAULT '',
                    SentDate            TEXT,
                    ReceivedDate        TEXT,
                    HasAttachments      INTEGER NOT NULL DEFAULT 0,
                    IsRead              INTEGER NOT NULL DEFAULT 0,
                    Direction           INTEGER NOT NULL DEFAULT 0,
                    EmlFileName         TEXT    NOT NULL DEFAULT '',
                    FileSize            INTEGER NOT NULL DEFAULT 0,
                    ImportedAt          TEXT    NOT NULL DEFAULT (datetime('now')),
                    FOREIGN KEY (AccountId) REFERENCES Accounts(Id),
                    UNIQUE(AccountId, MessageId)
                );");

        // The OCR columns start as 'Pending' and 0. DeleteEmail and DeleteAccount delete
        // attachment rows themselves before they delete the owning emails.
        ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS Attachments (
                    Id                  INTEGER PRIMARY KEY AUTOINCREMENT,
                    EmailId             INTEGER NOT NULL,
                    FileName            TEXT    NOT NULL DEFAULT '',
                    ContentType         TEXT    NOT NULL DEFAULT '',
                    Size                INTEGER NOT NULL DEFAULT 0,
                    ExtractedText       TEXT,
                    FilePath            TEXT,
                    OcrStatus           TEXT    NOT NULL DEFAULT 'Pending',
                    OcrSeiten           INTEGER NOT NULL DEFAULT 0,
                    OcrFehler           TEXT,
                    ImportedAt          TEXT    NOT NULL DEFAULT (datetime('now')),
                    FOREIGN KEY (EmailId) REFERENCES Emails(Id) ON DELETE CASCADE
                );");
    }

    private void CreateFtsIndex()
    {
        // FTS5 virtual table for full-text search (unicode61, diacritics removed)
        ExecuteNonQuery(@"
                CREATE VIRTUAL TABLE IF NOT EXISTS EmailsFts USING fts5(
                    Subject,
                    BodyText,
                    SenderName,
                    SenderAddress,
                    ToAddresses,
                    AttachmentNames,
                    AttachmentText,
                    Notes,
                    content='Emails',
                    content_rowid='Id',
                    tokenize='unicode61 remove_diacritics 2'
                );");

        // Triggers to keep FTS in sync. An external-content FTS5 table only removes tokens when the
        // 'delete' row carries the values that were indexed, so every entry holds the attachment
        // columns as RebuildFtsIndex writes them: all file names, and the text of the attachments
        // whose OcrStatus is 'Done'.
        static string Names(string id) => $"COALESCE((SELECT GROUP_CONCAT(a.FileName, ' ') FROM Attachments a WHERE a.EmailId = {id}), '')";
        // Both helpers splice a row reference such as old.Id or e.Id into a subquery, so each
        // trigger recomputes the attachment names and text from the Attachments table at the
        // moment it fires.
        static string Text(string id) => $"COALESCE((SELECT GROUP_CONCAT(COALESCE(a.ExtractedText, ''), ' ') FROM Attachments a WHERE a.EmailId = {id} AND a.OcrStatus = 'Done'), '')";

        // A new email gets empty attachment columns. Its attachments are inserted afterwards, and
        // the Attachments triggers then replace the entry with the real names and text.
        ExecuteNonQuery(@"
                CREATE TRIGGER IF NOT EXISTS Emails_ai AFTER INSERT ON Emails BEGIN
                    INSERT INTO EmailsFts(rowid, Subject, BodyText, SenderName, SenderAddress,
                                         ToAddresses, AttachmentNames, AttachmentText, Notes)
                    VALUES (new.Id, new.Subject, new.BodyText, new.SenderName, new.SenderAddress,
                            new.ToAddresses, '', '', new.Notes);
                END;");

        // This trigger fires after the row is gone, but old.* still holds its values. DeleteEmail
        // removes the attachments first, so the subqueries find none and yield '', which is what
        // the entry holds by then.
        ExecuteNonQuery($@"
                CREATE TRIGGER IF NOT EXISTS Emails_ad AFTER DELETE ON Emails BEGIN
                    INSERT INTO EmailsFts(EmailsFts, rowid, Subject, BodyText, SenderName,
                                         SenderAddress, ToAddresses, AttachmentNames, AttachmentText, Notes)
                    VALUES ('delete', old.Id, old.Subject, old.BodyText, old.SenderName,
                            old.SenderAddress, old.ToAddresses, {Names("old.Id")}, {Text("old.Id")}, old.Notes);
                END;");

        // Any UPDATE of an Emails row removes and re-adds its entry, even one that changes only
        // IsRead or EmlFileName. Both halves read the attachment values from the Attachments table
        // as it stands, which this update does not change.
        ExecuteNonQuery($@"
                CREATE TRIGGER IF NOT EXISTS Emails_au AFTER UPDATE ON Emails BEGIN
                    INSERT INTO EmailsFts(EmailsFts, rowid, Subject, BodyText, SenderName,
                                         SenderAddress, ToAddresses, AttachmentNames, AttachmentText, Notes)
                    VALUES ('delete', old.Id, old.Subject, old.BodyText, old.SenderName,
                            old.SenderAddress, old.ToAddresses, {Names("old.Id")}, {Text("old.Id")}, old.Notes);
                    INSERT INTO EmailsFts(rowid, Subject, BodyText, SenderName, SenderAddress,
                                         ToAddresses, AttachmentNames, AttachmentText, Notes)
                    VALUES (new.Id, new.Subject, new.BodyText, new.SenderName, new.SenderAddress,
                            new.ToAddresses, {Names("new.Id")}, {Text("new.Id")}, new.Notes);
                END;");

        // A change to an attachment takes its email's entry out before the change and puts it
        // back after it, so the entry follows the attachments too.
        foreach (var (change, before, after) in new[] { ("INSERT", "new", "new"), ("UPDATE", "old", "new"), ("DELETE", "old", "old") })
        {
            // The loop builds six triggers, named Attachments_b or Attachments_a plus the first
            // letter of the change: bi/ai, bu/au, bd/ad. The BEFORE trigger runs while the
            // attachment table still has its old state, so its 'delete' repeats the values the
            // entry holds. On INSERT there is no old row, so it uses new.EmailId.
            ExecuteNonQuery($@"
                CREATE TRIGGER IF NOT EXISTS Attachments_b{char.ToLowerInvariant(change[0])} BEFORE {change} ON Attachments BEGIN
                    INSERT INTO EmailsFts(EmailsFts, rowid, Subject, BodyText, SenderName,
                                         SenderAddress, ToAddresses, AttachmentNames, AttachmentText, Notes)
                    SELECT 'delete', e.Id, e.Subject, e.BodyText, e.SenderName,
                           e.SenderAddress, e.ToAddresses, {Names("e.Id")}, {Text("e.Id")}, e.Notes
                    FROM Emails e WHERE e.Id = {before}.EmailId;
                END;");
            // The AFTER trigger re-adds the entry from the new state. Example: email 7 has a.pdf
            // and b.pdf is inserted; Attachments_bi deletes the entry with names 'a.pdf', then
            // Attachments_ai inserts it with 'a.pdf b.pdf'.
            ExecuteNonQuery($@"
                CREATE TRIGGER IF NOT EXISTS Attachments_a{char.ToLowerInvariant(change[0])} AFTER {change} ON Attachments BEGIN
                    INSERT INTO EmailsFts(rowid, Subject, BodyText, SenderName, SenderAddress,
                                         ToAddresses, AttachmentNames, AttachmentText, Notes)
                    SELECT e.Id, e.Subject, e.BodyText, e.SenderName, e.SenderAddress,
                           e.ToAddresses, {Names("e.Id")}, {Text("e.Id")}, e.Notes
                    FROM Emails e WHERE e.Id = {after}.EmailId;
                END;");
        }
    }

    /// <summary>
    /// All of these use IF NOT EXISTS, so running them on every start costs nothing once the
    /// indexes exist.
    /// </summary>
    private void CreateIndexes()
    {
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_emails_account ON Emails(AccountId);");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_emails_sent ON Emails(SentDate DESC);");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_emails_received ON Emails(ReceivedDate DESC);");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_emails_sender ON Emails(SenderAddress);");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_emails_folder ON Emails(AccountId, Folder);");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_emails_direction ON Emails(Direction);");
        // InsertEmail looks MessageId up without an account. The UNIQUE(AccountId, MessageId)
        // index cannot serve that lookup because MessageId is its second column, so this index
        // covers it.
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_emails_messageid ON Emails(MessageId);");
        ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_attachments_email ON Attachments(EmailId);");
        // OCR index — the OcrStatus column may not exist yet on old schemas
        try
        {
            ExecuteNonQuery("CREATE INDEX IF NOT EXISTS idx_attachments_ocrstatus ON Attachments(OcrStatus);");
        }
        catch { } // created again in MigrateSchema once the column is added
    }

    // ==================== Email CRUD ====================

    public long InsertEmail(Email email)
    {
        // Returns the new row Id, or 0 when a row with the same MessageId exists in any account.
        // email.Id is set to the same value, so a caller can tell a fresh insert from a skipped or
        // merged one.
        EnsureConnection();

        // Check if already imported (by MessageId)
        using (var checkCmd = _connection!.CreateCommand())
        {
            // Reads only the first match; after MigrateSchema's cleanup each non-empty MessageId
            // is on at most one row. An email with an empty MessageId matches any stored row with
            // an empty one and so is not inserted if such a row exists.
            checkCmd.CommandText = "SELECT Id, Direction FROM Emails WHERE MessageId = @MessageId;";
            checkCmd.Parameters.AddWithValue("@MessageId", email.MessageId);
            using var reader = checkCmd.ExecuteReader();
            if (reader.Read())
            {
                long existingInsertId = reader.GetInt64(0);
                int existingDir = reader.GetInt32(1);

                // Outgoing duplicate: turn the existing incoming row into the outgoing version
                if (existingDir == 0 && email.Direction == EmailDirection.Outgoing)
                {
                    reader.Close();
                    using var updateCmd = _connection!.CreateCommand();
                    // Only the fields that differ between the received copy and the sent copy are
                    // overwritten; subject, body, dates and attachments of the stored row stay.
                    // Example: incoming row 4 with Direction 0 meets its outgoing copy and becomes
                    // Direction 1 with that copy's account, folder, sender and recipients. The
                    // update fires Emails_au, which refreshes the index entry.
                    updateCmd.CommandText = @"
                            UPDATE Emails
                            SET AccountId     = @AccountId,
                                Direction     = @Direction,
                                Folder        = @Folder,
                                SenderAddress = @SenderAddress,
                                SenderName    = @SenderName,
                                ToAddresses   = @ToAddresses,
                                ToNames       = @ToNames
                            WHERE Id = @Id;";
                    updateCmd.Parameters.AddWithValue("@AccountId", email.AccountId);
                    updateCmd.Parameters.AddWithValue("@Direction", (int)email.Direction);
                    updateCmd.Parameters.AddWithValue("@Folder", email.Folder);
                    updateCmd.Parameters.AddWithValue("@SenderAddress", email.SenderAddress);
                    updateCmd.Parameters.AddWithValue("@SenderName", email.SenderName);
                    updateCmd.Parameters.AddWithValue("@ToAddresses", email.ToAddresses);
                    updateCmd.Parameters.AddWithValue("@ToNames", email.ToNames);
                    updateCmd.Parameters.AddWithValue("@Id", existingInsertId);
                    updateCmd.ExecuteNonQuery();
                    email.Id = 0; // Signal caller: updated, not a new insert
                    return 0;
                }

                // Reached for an existing outgoing row, for a second incoming copy, and for an
                // incoming copy of a message already stored as outgoing; none of these changes the
                // database.
                email.Id = 0;
                return 0; // Already exists, skip
            }
        }

        using var cmd = _connection!.CreateCommand();
        // The INSERT and last_insert_rowid run as one batch. The INSERT returns no rows, so
        // ExecuteScalar gets the new Id from the SELECT. The insert fires Emails_ai, and Notes and
        // DueDate take their column defaults.
        cmd.CommandText = @"
                INSERT INTO Emails 
                    (AccountId, MessageId, InReplyTo, [References], Folder, SenderAddress, SenderName,
                     ToAddresses, ToNames, CcAddresses, CcNames,
                     Subject, BodyText, BodyHtml, SentDate, ReceivedDate,
                     HasAttachments, IsRead, Direction, EmlFileName, FileSize)
                VALUES 
                    (@AccountId, @MessageId, @InReplyTo, @References, @Folder, @SenderAddress, @SenderName,
                     @ToAddresses, @ToNames, @CcAddresses, @CcNames,
                     @Subject, @BodyText, @BodyHtml, @SentDate, @ReceivedDate,
                     @HasAttachments, @IsRead, @Direction, @EmlFileName, @FileSize);
                SELECT last_insert_rowid();";

        cmd.Parameters.AddWithValue("@AccountId", email.AccountId);
        cmd.Parameters.AddWithValue("@MessageId", email.MessageId);
        cmd.Parameters.AddWithValue("@InReplyTo", email.InReplyTo);
        cmd.Parameters.AddWithValue("@References", email.References);
        cmd.Parameters.AddWithValue("@Folder", email.Folder);
        cmd.Parameters.AddWithValue("@SenderAddress", email.SenderAddress);
        cmd.Parameters.AddWithValue("@SenderName", email.SenderName);
        cmd.Parameters.AddWithValue("@ToAddresses", email.ToAddresses);
        cmd.Parameters.AddWithValue("@ToNames", email.ToNames);
        cmd.Parameters.AddWithValue("@CcAddresses", email.CcAddresses);
        cmd.Parameters.AddWithValue("@CcNames", email.CcNames);
        cmd.Parameters.AddWithValue("@Subject", email.Subject);
        cmd.Parameters.AddWithValue("@BodyText", email.BodyText);
        cmd.Parameters.AddWithValue("@BodyHtml", email.BodyHtml);
        // Dates are stored as round-trip "o" text, which the date ordering in the queries and the
        // minute grouping in MigrateSchema compare as text. A missing date goes in as NULL.
        cmd.Parameters.AddWithValue("@SentDate", email.SentDate?.ToString("o") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ReceivedDate", email.ReceivedDate?.ToString("o") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@HasAttachments", email.HasAttachments ? 1 : 0);
        cmd.Parameters.AddWithValue("@IsRead", email.IsRead ? 1 : 0);
        cmd.Parameters.AddWithValue("@Direction", (int)email.Direction);
        cmd.Parameters.AddWithValue("@EmlFileName", email.EmlFileName);
        cmd.Parameters.AddWithValue("@FileSize", email.FileSize);

        var result = cmd.ExecuteScalar();
        email.Id = Convert.ToInt64(result);
        return email.Id;
    }

    public void InsertAttachment(Attachment attachment)
    {
        EnsureConnection();
        using var cmd = _connection!.CreateCommand();
        // ExtractedText starts as NULL and OcrStatus as 'Pending', so the attachment can be found
        // by file name at once and by content only after SaveAttachmentOcrResult stores 'Done'.
        // The insert fires Attachments_bi and Attachments_ai.
        cmd.CommandText = @"
                INSERT INTO Attachments (EmailId, FileName, ContentType, Size, ExtractedText, FilePath, OcrStatus)
                VALUES (@EmailId, @FileName, @ContentType, @Size, NULL, @FilePath, 'Pending');";

        cmd.Parameters.AddWithValue("@EmailId", attachment.EmailId);
        cmd.Parameters.AddWithValue("@FileName", attachment.FileName);
        cmd.Parameters.AddWithValue("@ContentType", attachment.ContentType);
        cmd.Parameters.AddWithValue("@Size", attachment.Size);
        cmd.Parameters.AddWithValue("@FilePath", (object?)attachment.FilePath ?? DBNull.Value);

        cmd.ExecuteNonQuery();

        // Get the attachment Id
        long attachmentId;
        // last_insert_rowid is tracked per connection, and no other statement runs in between.
        // Inserts made inside the attachment triggers do not change the value once those triggers
        // end, so it is still the Id of the attachment row.
        using (var idCmd = _connection.CreateCommand())
        {
            idCmd.CommandText = "SELECT last_insert_rowid();";
            attachmentId = Convert.ToInt64(idCmd.ExecuteScalar());
        }

        // Update FTS index for this email
        UpdateFtsForEmail(attachment.EmailId);

        // Enqueue for background OCR
        _attachmentProcessor?.EnqueueAttachment(attachmentId, attachment.EmailId,
            attachment.FileName, attachment.FilePath);
    }

    /// <summary>
    /// Fills only Id, EmailId, FileName, ContentType and Size; ExtractedText, FilePath and the OCR
    /// fields keep their Attachment defaults. ORDER BY Id returns the attachments in the order they
    /// were inserted, and an unknown emailId gives an empty list.
    /// </summary>
    public List<Attachment> GetAttachmentsByEmailId(long emailId)
    {
        EnsureConnection();
        var attachments = new List<Attachment>();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = "SELECT Id, EmailId, FileName, ContentType, Size FROM Attachments WHERE EmailId = @EmailId ORDER BY Id";
        cmd.Parameters.AddWithValue("@EmailId", emailId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            attachments.Add(new Attachment
            {
                Id = reader.GetInt64(0),
                EmailId = reader.GetInt64(1),
                FileName = reader.GetString(2),
                ContentType = reader.GetString(3),
                Size = reader.GetInt64(4)
            });
        }
        return attachments;
    }

    /// <summary>
    /// Rebuilds FTS index for a specific email (after attachment is added)
    /// </summary>
    public void UpdateFtsForEmail(long emailId)
    {
        // Recomputes the attachment columns the way the triggers do and then replaces the email's
        // entry with a 'delete' followed by a fresh insert.
        EnsureConnection();

        // Get attachment names
        string attachmentNames;
        using (var cmd = _connection!.CreateCommand())
        {
            cmd.CommandText = "SELECT GROUP_CONCAT(FileName, ' ') FROM Attachments WHERE EmailId = @Id;";
            cmd.Parameters.AddWithValue("@Id", emailId);
            // GROUP_CONCAT over no rows yields NULL, which 'as string' turns into '', the same
            // value COALESCE gives in the triggers.
            attachmentNames = cmd.ExecuteScalar() as string ?? "";
        }

        // Get attachment text
        string attachmentText;
        using (var cmd = _connection!.CreateCommand())
        {
            // Only text from attachments marked 'Done' is indexed. NULL text inside that set
            // counts as '' so that it does not drop out of the list.
            cmd.CommandText = @"
                    SELECT GROUP_CONCAT(COALESCE(ExtractedText, ''), ' ')
                    FROM Attachments
                    WHERE EmailId = @Id AND OcrStatus = 'Done';";
            cmd.Parameters.AddWithValue("@Id", emailId);
            attachmentText = cmd.ExecuteScalar() as string ?? "";
        }

        // FTS5 content-sync tables require this exact 'delete' syntax.
        // Must delete BEFORE insert within the same connection (SQLite auto-commits each statement).
        try
        {
            using var deleteCmd = _connection!.CreateCommand();
            // An external-content FTS5 table only removes tokens when the 'delete' row carries the
            // same values that were indexed. The triggers keep the attachment columns of the entry
            // in step with the Attachments table, so the names and text read above are those
            // values.
            deleteCmd.CommandText = @"
                        INSERT INTO EmailsFts(EmailsFts, rowid, Subject, BodyText, SenderName,
                                             SenderAddress, ToAddresses, AttachmentNames, AttachmentText, Notes)
                        SELECT 'delete', Id, Subject, BodyText, SenderName, SenderAddress,
                               ToAddresses, @Names, @Text, COALESCE(Notes, '')
                        FROM Emails WHERE Id = @Id;";
            // When no Emails row has this Id, the SELECT yields no rows and neither statement
            // changes the index. Any error in either statement is swallowed by the catch below.
            deleteCmd.Parameters.AddWithValue("@Id", emailId);
            deleteCmd.Parameters.AddWithValue("@Names", attachmentNames);
            deleteCmd.Parameters.AddWithValue("@Text", attachmentText);
            deleteCmd.ExecuteNonQuery();

            using var insertCmd = _connection!.CreateCommand();
            // The attachment columns get the same values as in RebuildFtsIndex and the triggers.
            insertCmd.CommandText = @"
                        INSERT INTO EmailsFts(rowid, Subject, BodyText, SenderName, SenderAddress,
                                             ToAddresses, AttachmentNames, AttachmentText, Notes)
                        SELECT Id, Subject, BodyText, SenderName, SenderAddress,
                               ToAddresses, @Names, @Text, COALESCE(Notes, '')
                        FROM Emails WHERE Id = @Id;";
            insertCmd.Parameters.AddWithValue("@Id", emailId);
            insertCmd.Parameters.AddWithValue("@Names", attachmentNames);
            insertCmd.Parameters.AddWithValue("@Text", attachmentText);
            insertCmd.ExecuteNonQuery();
        }
        catch (Exception) { }
    }

    // ==================== Attachment OCR Queue ====================

    /// <summary>
    /// Returns all attachments with OcrStatus = 'Pending' (the background OCR queue).
    /// </summary>
    public List<(long Id, long EmailId, string FileName, string? FilePath)> GetPendingAttachments()
    {
        // Returns the rows oldest first by Id, and a NULL FilePath comes back as null. Only rows
        // whose status is exactly 'Pending' are included; any other status written by
        // SaveAttachmentOcrResult takes a row out of this list.
        EnsureConnection();
        var result = new List<(long, long, string, string?)>();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = @"
                SELECT Id, EmailId, FileName, FilePath
                FROM Attachments
                WHERE OcrStatus = 'Pending'
                ORDER BY Id;";

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result.Add((
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3)
            ));
        }
        return result;
    }

    /// <summary>
    /// Saves the OCR result for a single attachment and updates the FTS index.
    /// </summary>
    public void SaveAttachmentOcrResult(long attachmentId, long emailId,
        string? extractedText, string status,
        int pagesUsed = 0, string? error = null)
    {
        EnsureConnection();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = @"
                    UPDATE Attachments
                    SET ExtractedText = @Text,
                        OcrStatus     = @Status,
                        OcrSeiten     = @Seiten,
                        OcrFehler     = @Fehler
                    WHERE Id = @Id;";
        cmd.Parameters.AddWithValue("@Id", attachmentId);
        cmd.Parameters.AddWithValue("@Text", (object?)extractedText ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Status", status);
        cmd.Parameters.AddWithValue("@Seiten", pagesUsed);
        cmd.Parameters.AddWithValue("@Fehler", (object?)error ?? DBNull.Value);
        // The UPDATE fires Attachments_bu and Attachments_au, which already rewrite the email's
        // entry from the new state. Any status other than 'Done' keeps this attachment's text out
        // of AttachmentText, because both the triggers and UpdateFtsForEmail read only 'Done'
        // rows.
        cmd.ExecuteNonQuery();

        // Only update FTS index when we have actual extracted text
        if (status == "Done")
            UpdateFtsForEmail(emailId);
    }

    /// <summary>
    /// Count attachments with OcrStatus = 'Pending' (for status bar display).
    /// </summary>
    public int GetPendingAttachmentCount()
    {
        EnsureConnection();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Attachments WHERE OcrStatus = 'Pending';";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Returns all attachments with OcrStatus = 'AzurePending'.
    /// </summary>
    public List<(long Id, long EmailId, string FileName, string? FilePath)>
        GetAzurePendingAttachments()
    {
        // Same shape and order as GetPendingAttachments, but for rows whose OcrStatus is
        // 'AzurePending'. In this class only SaveAttachmentOcrResult can write that status, and
        // only when a caller passes it in.
        EnsureConnection();
        var result = new List<(long, long, string, string?)>();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = @"
                SELECT Id, EmailId, FileName, FilePath
                FROM Attachments
                WHERE OcrStatus = 'AzurePending'
                ORDER BY Id;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result.Add((
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3)
            ));
        }
        return result;
    }

    /// <summary>
    /// Count attachments with OcrStatus = 'AzurePending'.
    /// </summary>
    public int GetAzurePendingAttachmentCount()
    {
        EnsureConnection();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Attachments WHERE OcrStatus = 'AzurePending';";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    // ==================== Search ====================

    /// <summary>
    /// Searches emails using FTS5 full-text index.
    /// Falls back to LIKE for terms shorter than 3 chars.
    /// </summary>
    public List<Email> Search(string searchText, CancellationToken cancellationToken = default)
    {
        EnsureConnection();

        // Blank or whitespace-only input shows the 100 most recent emails instead of an empty
        // result.
        if (string.IsNullOrWhiteSpace(searchText))
            return GetRecentEmails(100);

        // Splits on single spaces only, with empty parts removed and each part trimmed, so "a  b"
        // gives two terms.
        var terms = searchText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (terms.Length == 0)
            return GetRecentEmails(100);

        // Use FTS for each term (AND semantics), intersect results
        HashSet<long>? finalIds = null;

        foreach (var term in terms)
        {
            cancellationToken.ThrowIfCancellationRequested();

            HashSet<long> termIds;
            // Terms of one or two characters go to LIKE and longer ones go to the FTS prefix
            // query. Example: "re invoice" searches "re" by LIKE on five Emails columns and
            // "invoice" as "invoice"* in FTS, and only Ids found by both survive. Attachment
            // names, attachment text and notes are therefore searched only for terms of three or
            // more characters.
            if (term.Length < 3)
                termIds = SearchByLike(term, cancellationToken);
            else
                termIds = SearchByFts(term, cancellationToken);

            // The first term's set becomes the running result, and later sets are intersected into
            // it in place.
            if (finalIds == null)
                finalIds = termIds;
            else
                finalIds.IntersectWith(termIds);

            if (finalIds.Count == 0)
                return new List<Email>(); // Short-circuit: no matches
        }

        if (finalIds == null || finalIds.Count == 0)
            return new List<Email>();

        // Each per-term set holds at most 5000 Ids, the LIMIT of its query, so the intersection is
        // taken within those sets. The surviving Ids are loaded newest first.
        return GetEmailsByIds(finalIds, cancellationToken);
    }

    /// <summary>
    /// Search with field-specific filters
    /// </summary>
    public List<Email> SearchWithFilter(SearchFilter filter, CancellationToken ct = default)
    {
        EnsureConnection();

        // Build FTS query
        HashSet<long>? ids = null;

        // General text search (all fields)
        if (!string.IsNullOrWhiteSpace(filter.SearchText))
        {
            // Uses the same per-term rules as Search. When SearchText is blank, ids stays null and
            // there is no text condition at all.
            var terms = filter.SearchText.Split(' ',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var term in terms)
            {
                ct.ThrowIfCancellationRequested();
                var termIds = term.Length < 3 ? SearchByLike(term, ct) : SearchByFts(term, ct);
                if (ids == null) ids = termIds;
                else ids.IntersectWith(termIds);
                if (ids.Count == 0) return new List<Email>();
            }
        }

        // Build SQL with filter conditions
        var conditions = new List<string>();
        var parameters = new Dictionary<string, object?>();

        // A null set means there is no Id restriction; an empty set has already returned above. At
        // most 5000 Ids become @fts0, @fts1 and so on in an IN list.
        if (ids != null)
        {
            var idParams = new List<string>();
            int i = 0;
            foreach (var id in ids.Take(5000))
            {
                var p = $"@fts{i}";
                idParams.Add(p);
                parameters[p] = id;
                i++;
            }
            conditions.Add($"e.Id IN ({string.Join(",", idParams)})");
        }

        if (filter.DateFrom.HasValue)
        {
            // SentDate is used whenever it is set, otherwise ReceivedDate. The comparison is on
            // the stored "o" text, so DateFrom is formatted the same way.
            conditions.Add("COALESCE(e.SentDate, e.ReceivedDate) >= @DateFrom");
            parameters["@DateFrom"] = filter.DateFrom.Value.ToString("o");
        }
        if (filter.DateTo.HasValue)
        {
            conditions.Add("COALESCE(e.SentDate, e.ReceivedDate) <= @DateTo");
            // DateTo moves to midnight of the following day so the whole end day is included: a
            // DateTo at 15:00 on some day becomes 00:00 on the next day.
            parameters["@DateTo"] = filter.DateTo.Value.Date.AddDays(1).ToString("o");
        }
        if (filter.Direction.HasValue)
        {
            conditions.Add("e.Direction = @Direction");
            parameters["@Direction"] = (int)filter.Direction.Value;
        }
        if (filter.AccountId.HasValue)
        {
            conditions.Add("e.AccountId = @AccountId");
            parameters["@AccountId"] = filter.AccountId.Value;
        }
        // The folder has to match exactly as stored, with no LIKE.
        if (!string.IsNullOrEmpty(filter.Folder))
        {
            conditions.Add("e.Folder = @Folder");
            parameters["@Folder"] = filter.Folder;
        }
        if (filter.HasAttachments.HasValue)
        {
            conditions.Add("e.HasAttachments = @HasAtt");
            parameters["@HasAtt"] = filter.HasAttachments.Value ? 1 : 0;
        }
        // Sender / Recipient — multi-address OR filter, no FTS roundtrip
        if (!string.IsNullOrEmpty(filter.SenderContains) &&
            !string.IsNullOrEmpty(filter.RecipientContains))
        {
            // When both texts are given, the two patterns are ORed across the sender, To and Cc
            // columns, so a row matches if either text appears in any of them: a mail that has the
            // recipient text only in its sender field still matches. A % or _ in the user's text
            // acts as a LIKE wildcard.
            conditions.Add(@"(e.SenderAddress LIKE @SenderP OR e.SenderName LIKE @SenderP
                    OR e.ToAddresses LIKE @SenderP OR e.ToNames LIKE @SenderP OR e.CcAddresses LIKE @SenderP
                    OR e.SenderAddress LIKE @RcptP  OR e.SenderName LIKE @RcptP
                    OR e.ToAddresses LIKE @RcptP  OR e.ToNames LIKE @RcptP  OR e.CcAddresses LIKE @RcptP)");
            parameters["@SenderP"] = $"%{filter.SenderContains}%";
            parameters["@RcptP"] = $"%{filter.RecipientContains}%";
        }
        else if (!string.IsNullOrEmpty(filter.SenderContains))
        {
            // Sender text alone looks only at SenderAddress and SenderName.
            conditions.Add("(e.SenderAddress LIKE @SenderP OR e.SenderName LIKE @SenderP)");
            parameters["@SenderP"] = $"%{filter.SenderContains}%";
        }
        else if (!string.IsNullOrEmpty(filter.RecipientContains))
        {
            // Recipient text alone looks at ToAddresses, ToNames and CcAddresses.
            conditions.Add("(e.ToAddresses LIKE @RcptP OR e.ToNames LIKE @RcptP OR e.CcAddresses LIKE @RcptP)");
            parameters["@RcptP"] = $"%{filter.RecipientContains}%";
        }

        // Per-field multi-term search (Subject / Body / Notes)
        if (!string.IsNullOrEmpty(filter.SubjectContains))
        {
            // Each field narrows the result on its own. If a field's terms match nothing, the
            // method returns an empty list; otherwise up to 5000 matching Ids become a separate IN
            // condition. A distinct parameter prefix keeps its names apart from @fts0 and from the
            // other fields.
            var ids2 = MultiTermSearch(filter.SubjectContains, SearchSubjectByTerm, ct);
            if (ids2.Count == 0) return new List<Email>();
            var p2 = BuildIdParams(ids2, parameters, "subj");
            conditions.Add($"e.Id IN ({string.Join(",", p2)})");
        }
        if (!string.IsNullOrEmpty(filter.BodyContains))
        {
            var ids2 = MultiTermSearch(filter.BodyContains, SearchBodyByTerm, ct);
            if (ids2.Count == 0) return new List<Email>();
            var p2 = BuildIdParams(ids2, parameters, "body");
            conditions.Add($"e.Id IN ({string.Join(",", p2)})");
        }
        if (!string.IsNullOrEmpty(filter.NotesContains))
        {
            var ids2 = MultiTermSearch(filter.NotesContains, SearchNotesByTerm, ct);
            if (ids2.Count == 0) return new List<Email>();
            var p2 = BuildIdParams(ids2, parameters, "notes");
            conditions.Add($"e.Id IN ({string.Join(",", p2)})");
        }

        // All conditions are joined with AND. With none, every email is a candidate, within the
        // 2000-row LIMIT of the query.
        var where = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";
        string orderBy;
        // SortByDueDateAscending is a nullable flag: null sorts newest first by date, false sorts
        // by due date descending, and true sorts by due date ascending. In both due-date orders,
        // emails without a DueDate come last.
        if (filter.SortByDueDateAscending != true)
        {
            orderBy = filter.SortByDueDateAscending == false
                ? "ORDER BY CASE WHEN e.DueDate IS NULL THEN 1 ELSE 0 END, e.DueDate DESC"
                : "ORDER BY COALESCE(e.SentDate, e.ReceivedDate) DESC";
        }
        else
        {
            orderBy = "ORDER BY CASE WHEN e.DueDate IS NULL THEN 1 ELSE 0 END, e.DueDate ASC";
        }

        using var cmd = _connection!.CreateCommand();
        // Keeps the column order that ReadEmail reads by position, with AccountColor, Notes and
        // DueDate at 23 to 25.
        cmd.CommandText = $@"
                SELECT e.Id, e.AccountId, e.MessageId, e.InReplyTo, e.[References],
                       e.Folder, e.SenderAddress, e.SenderName,
                       e.ToAddresses, e.ToNames, e.CcAddresses, e.CcNames,
                       e.Subject, e.BodyText, e.BodyHtml, e.SentDate, e.ReceivedDate,
                       e.HasAttachments, e.IsRead, e.Direction, e.EmlFileName, e.FileSize, e.ImportedAt,
                       a.AccountColor,
                       e.Notes, e.DueDate
                FROM Emails e
                LEFT JOIN Accounts a ON a.Id = e.AccountId
                {where}
                {orderBy}
                LIMIT 2000;";

        // A parameter that appears several times in the text, such as @SenderP, is bound once
        // here.
        foreach (var kv in parameters)
            cmd.Parameters.AddWithValue(kv.Key, kv.Value);

        var results = new List<Email>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            ct.ThrowIfCancellationRequested();
            results.Add(ReadEmail(reader));
        }
        return results;
    }

    /// <summary>
    /// Get distinct folders for filter dropdown
    /// </summary>
    public List<string> GetDistinctFolders()
    {
        // Each folder name appears once, in SQLite's default binary order, so upper-case names
        // sort before lower-case ones.
        EnsureConnection();
        var folders = new List<string>();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = "SELECT DISTINCT Folder FROM Emails ORDER BY Folder;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            folders.Add(reader.GetString(0));
        return folders;
    }

    /// <summary>
    /// Gets email statistics
    /// </summary>
    public EmailStats GetStats()
    {
        EnsureConnection();
        var stats = new EmailStats();

        using var cmd = _connection!.CreateCommand();
        // One pass over Emails. On an empty table COUNT gives 0 while SUM, MIN and MAX give NULL,
        // which the IsDBNull checks below turn into 0 or null.
        cmd.CommandText = @"
                SELECT 
                    COUNT(*) as Total,
                    SUM(CASE WHEN Direction = 0 THEN 1 ELSE 0 END) as Incoming,
                    SUM(CASE WHEN Direction = 1 THEN 1 ELSE 0 END) as Outgoing,
                    SUM(CASE WHEN HasAttachments = 1 THEN 1 ELSE 0 END) as WithAttachments,
                    COUNT(DISTINCT AccountId) as AccountCount,
                    MIN(COALESCE(SentDate, ReceivedDate)) as OldestDate,
                    MAX(COALESCE(SentDate, ReceivedDate)) as NewestDate
                FROM Emails;";

        using var reader = cmd.ExecuteReader();
        if (reader.Read())
        {
            stats.TotalEmails = reader.GetInt64(0);
            stats.IncomingCount = reader.IsDBNull(1) ? 0 : reader.GetInt64(1);
            stats.OutgoingCount = reader.IsDBNull(2) ? 0 : reader.GetInt64(2);
            stats.WithAttachments = reader.IsDBNull(3) ? 0 : reader.GetInt64(3);
            stats.AccountCount = reader.GetInt64(4);
            // MIN and MAX compare the stored date text, and the chosen value is then parsed back
            // into a DateTime.
            stats.OldestDate = reader.IsDBNull(5) ? null : DateTime.Parse(reader.GetString(5));
            stats.NewestDate = reader.IsDBNull(6) ? null : DateTime.Parse(reader.GetString(6));
        }

        return stats;
    }

    // ==================== Account CRUD ====================

    public long InsertAccount(Account account)
    {
        // Returns the new Id from the same INSERT-then-SELECT batch that InsertEmail uses.
        // CreatedAt takes its datetime('now') default, and LastSyncAt stays NULL until
        // UpdateAccountSyncState sets it. An address that is already stored breaks the UNIQUE
        // constraint and throws.
        EnsureConnection();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = @"
                INSERT INTO Accounts 
                    (EmailAddress, DisplayName, ImapUsername, ImapServer, ImapPort, UseSsl,
                     AuthType, EncryptedCredential, OAuthClientId, IsActive, AccountColor,
                     FoldersToSync, LastSyncState)
                VALUES 
                    (@EmailAddress, @DisplayName, @ImapUsername, @ImapServer, @ImapPort, @UseSsl,
                     @AuthType, @EncryptedCredential, @OAuthClientId, @IsActive, @AccountColor,
                     @FoldersToSync, @LastSyncState);
                SELECT last_insert_rowid();";

        cmd.Parameters.AddWithValue("@EmailAddress", account.EmailAddress);
        cmd.Parameters.AddWithValue("@DisplayName", account.DisplayName);
        cmd.Parameters.AddWithValue("@ImapUsername", account.ImapUsername);
        cmd.Parameters.AddWithValue("@ImapServer", account.ImapServer);
        cmd.Parameters.AddWithValue("@ImapPort", account.ImapPort);
        cmd.Parameters.AddWithValue("@UseSsl", account.UseSsl ? 1 : 0);
        cmd.Parameters.AddWithValue("@AuthType", (int)account.AuthType);
        cmd.Parameters.AddWithValue("@EncryptedCredential", account.EncryptedCredential);
        cmd.Parameters.AddWithValue("@OAuthClientId", (object?)account.OAuthClientId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@IsActive", account.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@AccountColor", account.AccountColor);
        cmd.Parameters.AddWithValue("@FoldersToSync", account.FoldersToSync);
        cmd.Parameters.AddWithValue("@LastSyncState", account.LastSyncState);

        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    public void UpdateAccount(Account account)
    {
        // Leaves LastSyncState, LastSyncAt and CreatedAt as stored; the first two change only
        // through UpdateAccountSyncState. An Id with no row updates nothing and raises no error.
        EnsureConnection();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = @"
                UPDATE Accounts SET
                    EmailAddress        = @EmailAddress,
                    DisplayName         = @DisplayName,
                    ImapUsername        = @ImapUsername,
                    ImapServer          = @ImapServer,
                    ImapPort            = @ImapPort,
                    UseSsl              = @UseSsl,
                    AuthType            = @AuthType,
                    EncryptedCredential = @EncryptedCredential,
                    OAuthClientId       = @OAuthClientId,
                    IsActive            = @IsActive,
                    AccountColor        = @AccountColor,
                    FoldersToSync       = @FoldersToSync
                WHERE Id = @Id;";

        cmd.Parameters.AddWithValue("@Id", account.Id);
        cmd.Parameters.AddWithValue("@EmailAddress", account.EmailAddress);
        cmd.Parameters.AddWithValue("@DisplayName", account.DisplayName);
        cmd.Parameters.AddWithValue("@ImapUsername", account.ImapUsername);
        cmd.Parameters.AddWithValue("@ImapServer", account.ImapServer);
        cmd.Parameters.AddWithValue("@ImapPort", account.ImapPort);
        cmd.Parameters.AddWithValue("@UseSsl", account.UseSsl ? 1 : 0);
        cmd.Parameters.AddWithValue("@AuthType", (int)account.AuthType);
        cmd.Parameters.AddWithValue("@EncryptedCredential", account.EncryptedCredential);
        cmd.Parameters.AddWithValue("@OAuthClientId", (object?)account.OAuthClientId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@IsActive", account.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@AccountColor", account.AccountColor);
        cmd.Parameters.AddWithValue("@FoldersToSync", account.FoldersToSync);

        cmd.ExecuteNonQuery();
    }

    public List<Account> GetAccounts()
    {
        // Columns are read by name through GetOrdinal, unlike ReadEmail, which reads by position.
        // A NULL AccountColor falls back to the schema's default color.
        EnsureConnection();
        var accounts = new List<Account>();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = @"
                SELECT Id, EmailAddress, DisplayName, ImapUsername, ImapServer, ImapPort,
                       UseSsl, AuthType, EncryptedCredential, OAuthClientId, IsActive,
                       AccountColor, FoldersToSync, LastSyncState, LastSyncAt
                FROM Accounts
                ORDER BY Id;";

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            accounts.Add(new Account
            {
                Id = reader.GetInt64(reader.GetOrdinal("Id")),
                EmailAddress = reader.GetString(reader.GetOrdinal("EmailAddress")),
                DisplayName = reader.GetString(reader.GetOrdinal("DisplayName")),
                ImapUsername = reader.GetString(reader.GetOrdinal("ImapUsername")),
                ImapServer = reader.GetString(reader.GetOrdinal("ImapServer")),
                ImapPort = reader.GetInt32(reader.GetOrdinal("ImapPort")),
                UseSsl = reader.GetInt32(reader.GetOrdinal("UseSsl")) == 1,
                AuthType = (AuthType)reader.GetInt32(reader.GetOrdinal("AuthType")),
                EncryptedCredential = reader.GetString(reader.GetOrdinal("EncryptedCredential")),
                IsActive = reader.GetInt32(reader.GetOrdinal("IsActive")) == 1,
                AccountColor = reader.IsDBNull(reader.GetOrdinal("AccountColor")) ? "#1565C0" : reader.GetString(reader.GetOrdinal("AccountColor")),
                FoldersToSync = reader.GetString(reader.GetOrdinal("FoldersToSync")),
                LastSyncState = reader.GetString(reader.GetOrdinal("LastSyncState")),
                LastSyncAt = reader.IsDBNull(reader.GetOrdinal("LastSyncAt"))
                    ? null : DateTime.Parse(reader.GetString(reader.GetOrdinal("LastSyncAt")))
            });
        }
        return accounts;
    }

    /// <summary>
    /// lastSyncAt is stored as "o" text, which GetAccounts parses back with DateTime.Parse.
    /// </summary>
    public void UpdateAccountSyncState(long accountId, string syncState, DateTime lastSyncAt)
    {
        EnsureConnection();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = @"
                UPDATE Accounts SET LastSyncState = @SyncState, LastSyncAt = @LastSyncAt
                WHERE Id = @Id;";
        cmd.Parameters.AddWithValue("@Id", accountId);
        cmd.Parameters.AddWithValue("@SyncState", syncState);
        cmd.Parameters.AddWithValue("@LastSyncAt", lastSyncAt.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    public void DeleteAccount(long accountId)
    {
        EnsureConnection();
        // Delete attachments and emails of the account first
        using var delAtt = _connection!.CreateCommand();
        // Deletes run from child to parent: attachments, then emails, then the account. Attachment
        // deletes fire the attachment triggers and email deletes fire Emails_ad, so the index
        // loses every entry of the account. No .eml file names are returned, unlike DeleteEmail.
        delAtt.CommandText = "DELETE FROM Attachments WHERE EmailId IN (SELECT Id FROM Emails WHERE AccountId = @Id);";
        delAtt.Parameters.AddWithValue("@Id", accountId);
        delAtt.ExecuteNonQuery();

        using var delEmails = _connection!.CreateCommand();
        delEmails.CommandText = "DELETE FROM Emails WHERE AccountId = @Id;";
        delEmails.Parameters.AddWithValue("@Id", accountId);
        delEmails.ExecuteNonQuery();

        using var delAccount = _connection!.CreateCommand();
        delAccount.CommandText = "DELETE FROM Accounts WHERE Id = @Id;";
        delAccount.Parameters.AddWithValue("@Id", accountId);
        delAccount.ExecuteNonQuery();
    }

    // ==================== User Notes ====================

    /// <summary>Saves Notes text and optional DueDate for a single email, and updates the FTS index.</summary>
    public void SaveNotes(long emailId, string notes, DateTime? dueDate)
    {
        // A null dueDate is stored as NULL, which clears any due date set before. The UPDATE fires
        // Emails_au, so the Notes column of the index follows; UpdateFtsForEmail then writes the
        // entry once more from the stored row.
        EnsureConnection();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = @"
                UPDATE Emails
                SET Notes   = @Notes,
                    DueDate = @DueDate
                WHERE Id = @Id;";
        cmd.Parameters.AddWithValue("@Notes", notes);
        cmd.Parameters.AddWithValue("@DueDate", dueDate.HasValue
            ? dueDate.Value.ToString("o")
            : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@Id", emailId);
        cmd.ExecuteNonQuery();

        // Keep FTS index in sync with the new notes text
        UpdateFtsForEmail(emailId);
    }

    // ==================== Delete Email(s) ====================

    /// <summary>
    /// Deletes a single email and all its attachments from the DB.
    /// Returns the EmlFileName (if set) so the caller can also delete the .eml file.
    /// </summary>
    public string? DeleteEmail(long emailId)
    {
        EnsureConnection();

        string? emlFileName = null;
        using (var cmd = _connection!.CreateCommand())
        {
            cmd.CommandText = "SELECT EmlFileName FROM Emails WHERE Id = @Id;";
            cmd.Parameters.AddWithValue("@Id", emailId);
            // Read before anything is deleted, because afterwards the row is gone. An unknown Id
            // gives null, and the deletes below then change nothing.
            emlFileName = cmd.ExecuteScalar() as string;
        }

        // Attachments go first, through their triggers, so that Emails_ad later finds no
        // attachments, which matches the attachment columns the entry holds by then.
        using (var del = _connection!.CreateCommand())
        {
            del.CommandText = "DELETE FROM Attachments WHERE EmailId = @Id;";
            del.Parameters.AddWithValue("@Id", emailId);
            del.ExecuteNonQuery();
        }

        using (var del = _connection!.CreateCommand())
        {
            del.CommandText = "DELETE FROM Emails WHERE Id = @Id;";
            del.Parameters.AddWithValue("@Id", emailId);
            del.ExecuteNonQuery();
        }

        return emlFileName;
    }

    /// <summary>
    /// Deletes multiple emails by Id. Returns list of non-empty EmlFileNames so the
    /// caller can clean up the corresponding .eml files on disk.
    /// </summary>
    public List<string> DeleteEmails(IEnumerable<long> emailIds)
    {
        // Deletes one Id at a time through DeleteEmail. Results that are null or empty are left
        // out of the returned list, and a repeated Id finds nothing the second time.
        EnsureConnection();
        var deletedFiles = new List<string>();
        foreach (var id in emailIds)
        {
            var filename = DeleteEmail(id);
            if (!string.IsNullOrEmpty(filename))
                deletedFiles.Add(filename);
        }
        return deletedFiles;
    }

    /// <summary>
    /// Updates the EmlFileName field for an existing email record (used by re-sync to
    /// associate a stored .eml copy with an email that was scanned without one).
    /// </summary>
    public void UpdateEmlFileName(long emailId, string fileName, long fileSize)
    {
        // This update also fires Emails_au, which rewrites the email's index entry even though
        // none of its indexed columns change. An unknown Id updates nothing.
        EnsureConnection();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = @"
                UPDATE Emails SET EmlFileName = @FileName, FileSize = @FileSize
                WHERE Id = @Id;";
        cmd.Parameters.AddWithValue("@Id", emailId);
        cmd.Parameters.AddWithValue("@FileName", fileName);
        cmd.Parameters.AddWithValue("@FileSize", fileSize);
        cmd.ExecuteNonQuery();
    }

    public long GetEmailCount()
    {
        EnsureConnection();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Emails;";
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    // ==================== Thread View ====================

    /// <summary>
    /// Returns all emails belonging to the same thread as <paramref name="anchor"/>,
    /// ordered chronologically. The thread is identified via MessageId / InReplyTo /
    /// References header chains, falling back to a normalised subject match.
    /// </summary>
    public List<Email> GetThread(Email anchor)
    {
        EnsureConnection();

        // Collect all message-IDs from the full chain
        var ids = new HashSet<string>();
        // The anchor's own MessageId, its InReplyTo and each space-separated id in References form
        // the set, and the HashSet drops repeats.
        ids.Add(anchor.MessageId);
        if (!string.IsNullOrEmpty(anchor.InReplyTo))
            ids.Add(anchor.InReplyTo);
        if (!string.IsNullOrEmpty(anchor.References))
            foreach (var r in anchor.References.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                ids.Add(r);

        // Normalise subject: strip "Re:", "AW:", "Fwd:", "WG:" prefixes (case-insensitive)
        var cleanSubject = System.Text.RegularExpressions.Regex.Replace(
            anchor.Subject,
            @"^(Re|AW|Fwd|WG)\s*:\s*",
            "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();

        // cleanSubject has lost at most one leading prefix, because the pattern is anchored at the
        // start: "Re: AW: x" becomes "AW: x".
        var results = new List<Email>();
        using var cmd = _connection!.CreateCommand();
        // A row joins the thread when its MessageId or InReplyTo is in the set, or when any id in
        // the set appears in its References as a whole token. Padding both sides with spaces makes
        // instr match only whole tokens. A row also joins when its subject equals the anchor's
        // subject, the cleaned subject, or one of the four prefixed forms.
        cmd.CommandText = @"
                SELECT e.Id, e.AccountId, e.MessageId, e.InReplyTo, e.[References],
                       e.Folder, e.SenderAddress, e.SenderName,
                       e.ToAddresses, e.ToNames, e.CcAddresses, e.CcNames,
                       e.Subject, e.BodyText, e.BodyHtml, e.SentDate, e.ReceivedDate,
                       e.HasAttachments, e.IsRead, e.Direction, e.EmlFileName, e.FileSize, e.ImportedAt,
                       a.AccountColor,
                       e.Notes, e.DueDate
                FROM Emails e
                LEFT JOIN Accounts a ON a.Id = e.AccountId
                WHERE e.MessageId  IN (SELECT value FROM json_each(@Ids))
                   OR e.InReplyTo  IN (SELECT value FROM json_each(@Ids))
                   OR EXISTS (
                        SELECT 1 FROM json_each(@Ids) r
                        WHERE instr(' ' || e.[References] || ' ', ' ' || r.value || ' ') > 0
                   )
                   OR (
                        @CleanSubject != ''
                        AND (
                            e.Subject = @OrigSubject
                            OR e.Subject = @CleanSubject
                            OR e.Subject LIKE @SubjectRe1
                            OR e.Subject LIKE @SubjectRe2
                            OR e.Subject LIKE @SubjectAw1
                            OR e.Subject LIKE @SubjectAw2
                        )
                   )
                ORDER BY COALESCE(e.SentDate, e.ReceivedDate) ASC;";

        // Serialise the ID set into a JSON array for json_each
        var idsJson = System.Text.Json.JsonSerializer.Serialize(ids.ToList());
        // The id set is passed as one JSON array, which json_each expands inside SQL, so the query
        // text stays the same whatever the size of the set.
        cmd.Parameters.AddWithValue("@Ids", idsJson);
        // An empty cleaned subject turns the subject match off in the SQL, so emails without a
        // subject are not all pulled into the thread.
        cmd.Parameters.AddWithValue("@CleanSubject", cleanSubject);
        cmd.Parameters.AddWithValue("@OrigSubject", anchor.Subject);
        cmd.Parameters.AddWithValue("@SubjectRe1", $"Re: {cleanSubject}");
        cmd.Parameters.AddWithValue("@SubjectRe2", $"AW: {cleanSubject}");
        cmd.Parameters.AddWithValue("@SubjectAw1", $"Fwd: {cleanSubject}");
        cmd.Parameters.AddWithValue("@SubjectAw2", $"WG: {cleanSubject}");

        // Rows are read in SQL order but sorted again in C# by the parsed date. That sort also
        // places the anchor if it had to be added, and emails with no date go first because they
        // count as DateTime.MinValue.
        using var reader = cmd.ExecuteReader();
        // Track seen IDs to deduplicate
        var seenIds = new HashSet<long>();
        while (reader.Read())
        {
            var email = ReadEmail(reader);
            if (seenIds.Add(email.Id))
                results.Add(email);
        }

        // Always ensure the anchor email itself is in the list, even if matching failed
        if (!seenIds.Contains(anchor.Id))
            results.Insert(0, anchor);

        // Sort chronologically (ascending) for thread timeline view
        return results.OrderBy(e => e.SentDate ?? e.ReceivedDate ?? DateTime.MinValue).ToList();
    }

    // ==================== Private Search Helpers ====================

    private HashSet<long> SearchByFts(string term, CancellationToken ct)
    {
        var ids = new HashSet<long>();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = @"
                SELECT rowid FROM EmailsFts 
                WHERE EmailsFts MATCH @Term
                ORDER BY rank
                LIMIT 5000;";
        // Wraps the term in one quoted phrase with a trailing *, so FTS5 matches any token that
        // starts with it in any indexed column. Example: "invo" becomes "invo"* and matches
        // "invoice". rowid is the email Id through content_rowid. ORDER BY rank makes the LIMIT
        // keep the 5000 best-ranked hits.
        cmd.Parameters.AddWithValue("@Term", $"\"{EscapeFts(term)}\"*"); // Prefix search

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            ct.ThrowIfCancellationRequested();
            ids.Add(reader.GetInt64(0));
        }
        return ids;
    }

    private HashSet<long> SearchByLike(string term, CancellationToken ct)
    {
        var ids = new HashSet<long>();
        using var cmd = _connection!.CreateCommand();
        // Used for terms under three characters. It matches substrings in five Emails columns,
        // case-insensitive only for ASCII letters under SQLite's default LIKE, and does not look
        // at attachments or notes.
        cmd.CommandText = @"
                SELECT Id FROM Emails 
                WHERE Subject LIKE @Pattern 
                   OR BodyText LIKE @Pattern 
                   OR SenderAddress LIKE @Pattern
                   OR SenderName LIKE @Pattern
                   OR ToAddresses LIKE @Pattern
                LIMIT 5000;";
        cmd.Parameters.AddWithValue("@Pattern", $"%{term}%");

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            ct.ThrowIfCancellationRequested();
            ids.Add(reader.GetInt64(0));
        }
        return ids;
    }

    /// <summary>FTS5 search scoped to the Subject column only. Falls back to LIKE on FTS error or no hits.</summary>
    private HashSet<long> SearchSubjectByTerm(string term, CancellationToken ct)
    {
        var ids = new HashSet<long>();
        try
        {
            using var cmd = _connection!.CreateCommand();
            // MATCH finds candidates anywhere in the entry, and the LIKE on Subject keeps only
            // those whose subject contains the term. Reading Subject from an external-content
            // table fetches the value from Emails.
            cmd.CommandText = @"
                    SELECT rowid FROM EmailsFts
                    WHERE EmailsFts MATCH @Term
                      AND Subject LIKE @Pattern
                    LIMIT 5000;";
            cmd.Parameters.AddWithValue("@Term", $"\"{EscapeFts(term)}\"*");
            cmd.Parameters.AddWithValue("@Pattern", $"%{term}%");
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) { ct.ThrowIfCancellationRequested(); ids.Add(reader.GetInt64(0)); }
            // An empty result also falls through, so LIKE gets a second try for text the prefix
            // query misses. Example: "inv" inside "reinvoice" is not a token prefix, but LIKE
            // finds it.
            if (ids.Count > 0) return ids; // FTS worked — return directly
        }
        catch { } // FTS content-sync desync → fall through to LIKE

        // The fallback searches Subject only, and its hits are added to the set, which is still
        // empty at this point.
        using var fallCmd = _connection!.CreateCommand();
        fallCmd.CommandText = "SELECT Id FROM Emails WHERE Subject LIKE @Pattern LIMIT 5000;";
        fallCmd.Parameters.AddWithValue("@Pattern", $"%{term}%");
        using var r2 = fallCmd.ExecuteReader();
        while (r2.Read()) { ct.ThrowIfCancellationRequested(); ids.Add(r2.GetInt64(0)); }
        return ids;
    }

    /// <summary>FTS5 search scoped to BodyText only. Falls back to LIKE on FTS error or no hits.</summary>
    private HashSet<long> SearchBodyByTerm(string term, CancellationToken ct)
    {
        var ids = new HashSet<long>();
        try
        {
            using var cmd = _connection!.CreateCommand();
            cmd.CommandText = @"
                    SELECT rowid FROM EmailsFts
                    WHERE EmailsFts MATCH @Term
                      AND BodyText LIKE @Pattern
                    LIMIT 5000;";
            cmd.Parameters.AddWithValue("@Term", $"\"{EscapeFts(term)}\"*");
            cmd.Parameters.AddWithValue("@Pattern", $"%{term}%");
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) { ct.ThrowIfCancellationRequested(); ids.Add(reader.GetInt64(0)); }
            if (ids.Count > 0) return ids;
        }
        catch { } // FTS content-sync desync → fall through to LIKE

        using var fallCmd = _connection!.CreateCommand();
        // Besides BodyText, the fallback also returns emails whose attachments have ExtractedText
        // containing the term, whatever their OcrStatus. The LIMIT applies to the union as a
        // whole.
        fallCmd.CommandText = @"
                SELECT Id FROM Emails WHERE BodyText LIKE @Pattern
                UNION
                SELECT EmailId FROM Attachments WHERE ExtractedText LIKE @Pattern
                LIMIT 5000;";
        fallCmd.Parameters.AddWithValue("@Pattern", $"%{term}%");
        using var r2 = fallCmd.ExecuteReader();
        while (r2.Read()) { ct.ThrowIfCancellationRequested(); ids.Add(r2.GetInt64(0)); }
        return ids;
    }

    /// <summary>LIKE search on the Notes column.</summary>
    private HashSet<long> SearchNotesByTerm(string term, CancellationToken ct)
    {
        var ids = new HashSet<long>();
        using var cmd = _connection!.CreateCommand();
        // No FTS step is used here: a term of any length is matched as a substring of the notes.
        cmd.CommandText = "SELECT Id FROM Emails WHERE COALESCE(Notes, '') LIKE @Pattern LIMIT 5000;";
        cmd.Parameters.AddWithValue("@Pattern", $"%{term}%");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) { ct.ThrowIfCancellationRequested(); ids.Add(reader.GetInt64(0)); }
        return ids;
    }

    private static string EscapeFts(string term)
    {
        // Quotes are doubled to stay valid inside the surrounding "…" phrase, where operators
        // such as '-' or AND are plain text already. Leading dots are removed.
        term = term.Replace("\"", "\"\"").TrimStart('.');
        // Example: x"y becomes x""y, and ..net becomes net, which SearchByFts then wraps as
        // "net"*.
        return term;
    }

    /// <summary>Runs a per-field search for each term and intersects (AND semantics).</summary>
    private HashSet<long> MultiTermSearch(
        string searchText,
        Func<string, CancellationToken, HashSet<long>> searchFunc,
        CancellationToken ct)
    {
        // Input made only of spaces yields no terms and therefore an empty set, which every caller
        // treats as no match. The first term's set is intersected in place by the following terms.
        var terms = searchText.Split(' ',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        HashSet<long>? result = null;
        foreach (var term in terms)
        {
            ct.ThrowIfCancellationRequested();
            var ids = searchFunc(term, ct);
            if (result == null) result = ids;
            else result.IntersectWith(ids);
            if (result.Count == 0) return result;
        }
        return result ?? new HashSet<long>();
    }

    /// <summary>Adds record IDs as SQL parameters and returns the parameter names.</summary>
    private static List<string> BuildIdParams(
        HashSet<long> ids,
        Dictionary<string, object?> parameters,
        string prefix)
    {
        // Writes into the shared parameter dictionary and returns the names in order. Example:
        // prefix "subj" with three Ids gives @subj0, @subj1 and @subj2. Only the first 5000 Ids in
        // the set's enumeration order are used.
        var paramNames = new List<string>();
        int i = 0;
        foreach (var id in ids.Take(5000))
        {
            var name = $"@{prefix}{i}";
            paramNames.Add(name);
            parameters[name] = id;
            i++;
        }
        return paramNames;
    }

    private List<Email> GetEmailsByIds(HashSet<long> ids, CancellationToken ct)
    {
        var emails = new List<Email>();
        if (ids.Count == 0) return emails;

        // Build parameterized IN clause
        var paramNames = new List<string>();
        int i = 0;
        // Binds one parameter per Id, so the IN list grows with the set that Search passes in.
        // Unlike SearchWithFilter, the query has no row LIMIT, and the results come back newest
        // first by date text.
        using var cmd = _connection!.CreateCommand();
        foreach (var id in ids)
        {
            var paramName = $"@id{i}";
            paramNames.Add(paramName);
            cmd.Parameters.AddWithValue(paramName, id);
            i++;
        }

        cmd.CommandText = @"
                SELECT e.Id, e.AccountId, e.MessageId, e.InReplyTo, e.[References],
                       e.Folder, e.SenderAddress, e.SenderName,
                       e.ToAddresses, e.ToNames, e.CcAddresses, e.CcNames,
                       e.Subject, e.BodyText, e.BodyHtml, e.SentDate, e.ReceivedDate,
                       e.HasAttachments, e.IsRead, e.Direction, e.EmlFileName, e.FileSize, e.ImportedAt,
                       a.AccountColor,
                       e.Notes, e.DueDate
                FROM Emails e
                LEFT JOIN Accounts a ON a.Id = e.AccountId
                WHERE e.Id IN (" + string.Join(",", paramNames) + @")
                ORDER BY COALESCE(e.SentDate, e.ReceivedDate) DESC;";

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            ct.ThrowIfCancellationRequested();
            emails.Add(ReadEmail(reader));
        }
        return emails;
    }

    /// <summary>
    /// Gets recent emails (no search, initial load)
    /// </summary>
    public List<Email> GetRecentEmails(int count)
    {
        EnsureConnection();
        var emails = new List<Email>();

        using var cmd = _connection!.CreateCommand();
        // count is formatted straight into LIMIT as an integer. In SQLite a negative LIMIT means
        // there is no upper bound.
        cmd.CommandText = $@"
                SELECT e.Id, e.AccountId, e.MessageId, e.InReplyTo, e.[References],
                       e.Folder, e.SenderAddress, e.SenderName,
                       e.ToAddresses, e.ToNames, e.CcAddresses, e.CcNames,
                       e.Subject, e.BodyText, e.BodyHtml, e.SentDate, e.ReceivedDate,
                       e.HasAttachments, e.IsRead, e.Direction, e.EmlFileName, e.FileSize, e.ImportedAt,
                       a.AccountColor,
                       e.Notes, e.DueDate
                FROM Emails e
                LEFT JOIN Accounts a ON a.Id = e.AccountId
                ORDER BY COALESCE(e.SentDate, e.ReceivedDate) DESC
                LIMIT {count};";

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            emails.Add(ReadEmail(reader));

        return emails;
    }

    // ==================== Helpers ====================

    private Email ReadEmail(SqliteDataReader reader)
    {
        // Reads by position, so every SELECT passed in must list columns 0 to 22 in this order;
        // AccountColor, Notes and DueDate are optional at 23 to 25. A boolean is true only when it
        // is stored as exactly 1. Account receives only a color, taken from the LEFT JOIN.
        var email = new Email
        {
            Id = reader.GetInt64(0),
            AccountId = reader.GetInt64(1),
            MessageId = reader.GetString(2),
            InReplyTo = reader.IsDBNull(3) ? "" : reader.GetString(3),
            References = reader.IsDBNull(4) ? "" : reader.GetString(4),
            Folder = reader.GetString(5),
            SenderAddress = reader.GetString(6),
            SenderName = reader.GetString(7),
            ToAddresses = reader.GetString(8),
            ToNames = reader.GetString(9),
            CcAddresses = reader.GetString(10),
            CcNames = reader.GetString(11),
            Subject = reader.GetString(12),
            BodyText = reader.GetString(13),
            BodyHtml = reader.GetString(14),
            SentDate = reader.IsDBNull(15) ? null : DateTime.Parse(reader.GetString(15)),
            ReceivedDate = reader.IsDBNull(16) ? null : DateTime.Parse(reader.GetString(16)),
            HasAttachments = reader.GetInt64(17) == 1,
            IsRead = reader.GetInt64(18) == 1,
            Direction = (EmailDirection)reader.GetInt32(19),
            EmlFileName = reader.GetString(20),
            FileSize = reader.GetInt64(21),
            ImportedAt = DateTime.Parse(reader.GetString(22))
        };

        // AccountColor from joined Accounts table (column 23 if joined)
        if (reader.FieldCount > 23 && !reader.IsDBNull(23))
            email.Account = new Account { AccountColor = reader.GetString(23) };

        // User notes (column 24)
        if (reader.FieldCount > 24 && !reader.IsDBNull(24))
            email.Notes = reader.GetString(24);

        // Due date (column 25)
        if (reader.FieldCount > 25 && !reader.IsDBNull(25))
            email.DueDate = DateTime.Parse(reader.GetString(25));

        return email;
    }

    private void ExecuteNonQuery(string sql)
    {
        EnsureConnection();
        using var cmd = _connection!.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private void EnsureConnection()
    {
        // A connection that has been closed, or cleared by Dispose, also fails here, because
        // nothing in this class reopens it.
        if (_connection == null || _connection.State != ConnectionState.Open)
            throw new InvalidOperationException("Database not initialized. Call Initialize() first.");
    }

    public void Dispose()
    {
        // A second call finds the field null and does nothing. Errors from Close or Dispose are
        // swallowed, so the field is cleared in every case.
        if (_connection != null)
        {
            try
            {
                _connection.Close();
            }
            catch
            {
            }
            try
            {
                _connection.Dispose();
            }
            catch
            {
            }
            _connection = null;
        }
    }
}
