/*
 * Pulls new messages from IMAP accounts into the repository and writes each one as an EML file in
 * a storage directory; it also tests connection settings and deletes messages on the server by
 * Message-ID. SyncAllAsync walks the active accounts and calls SyncAccountAsync for each.
 * SyncAccountAsync connects, authenticates, then runs SyncFolderAsync for every configured folder.
 * Those folder runs share one dictionary that maps folder name to the highest UID handled, and it
 * is saved back to the account at the end. Folder names the server does not know are mapped by
 * ResolveFolderNameAsync to common variants of Sent, Trash and Drafts. Progress, completion and
 * per-account errors go out through the three events.
 */
using MimeKit;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MyMailFinder.Data;
using MyMailFinder.Models;
using System.Text.Json;

namespace MyMailFinder.Services;

/// <summary>
/// Synchronisiert E-Mails von IMAP-Servern (netto-neue Mails werden geholt)
/// </summary>
public class ImapSyncService : IDisposable
{
    private readonly IEmailRepository _db;
    private readonly EmlParserService _parser;
    /// <summary>
    /// The directory is created in the constructor, so SaveAsEml can write into it on the first
    /// import.
    /// </summary>
    private readonly string _emlStoragePath;
    /// <summary>
    /// Source of the current or last SyncAllAsync run. A direct call to SyncAccountAsync uses only
    /// its own token, so CancelSync reaches only runs started through SyncAllAsync.
    /// </summary>
    private CancellationTokenSource? _syncCts;
    /// <summary>
    /// Set for the whole of SyncAllAsync and reset in its finally block, so it is cleared even when
    /// the run ends with an exception.
    /// </summary>
    private bool _isSyncing;

    public event EventHandler<SyncProgressEventArgs>? SyncProgress;
    public event EventHandler<SyncCompletedEventArgs>? SyncCompleted;
    public event EventHandler<SyncErrorEventArgs>? SyncError;

    /// <summary>Gibt an ob gerade ein Sync läuft</summary>
    public bool IsSyncing => _isSyncing;

    public ImapSyncService(IEmailRepository db, EmlParserService parser, string emlStoragePath)
    {
        _db = db;
        _parser = parser;
        _emlStoragePath = emlStoragePath;
        Directory.CreateDirectory(_emlStoragePath);
    }

    /// <summary>
    /// Synchronisiert alle aktiven Konten
    /// </summary>
    public async Task SyncAllAsync(CancellationToken externalCt = default)
    {
        // A second call during a running sync returns at once with a completed task and raises no
        // events.
        if (_isSyncing) return;

        // The source is linked to the caller's token so that both CancelSync and the external
        // token stop the run. A new source replaces the old one on each run, which is disposed.
        _syncCts?.Dispose();
        _syncCts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
        _isSyncing = true;

        try
        {
            // The list is built before the loop, so accounts added or deactivated during a run are
            // seen only on the next run.
            var accounts = _db.GetAccounts().Where(a => a.IsActive).ToList();
            foreach (var account in accounts)
            {
                // Cancellation between accounts ends the loop quietly. Cancellation inside an
                // account arrives as an OperationCanceledException instead.
                if (_syncCts.Token.IsCancellationRequested) break;

                try
                {
                    await SyncAccountAsync(account, _syncCts.Token);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown, so cancellation ends the whole run and reaches the caller rather
                    // than being reported as an account error.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure is reported per account and the loop goes on with the next
                    // account. SyncCompleted is not raised for the failed account, because
                    // SyncAccountAsync did not reach its end.
                    SyncError?.Invoke(this, new SyncErrorEventArgs
                    {
                        AccountEmail = account.EmailAddress,
                        ErrorMessage = ex.Message,
                        Exception = ex
                    });
                }
            }
        }
        finally
        {
            _isSyncing = false;
        }
    }

    /// <summary>
    /// Synchronisiert ein einzelnes Konto
    /// </summary>
    public async Task SyncAccountAsync(Account account, CancellationToken ct = default)
    {
        // A fresh client per call; disposing it closes the connection even when a later step
        // throws before DisconnectAsync.
        using var client = new ImapClient();

        // Progress is reported before connecting. The connection then uses TLS from the start when
        // UseSsl is set, and STARTTLS otherwise.
        RaiseSyncProgress(account.EmailAddress, "Verbinde...", 0, 0);

        // Verbinden
        await client.ConnectAsync(
            account.ImapServer,
            account.ImapPort,
            account.UseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls,
            ct);

        // XOAUTH2 und NTLM entfernen
        client.AuthenticationMechanisms.Remove("XOAUTH2");
        // Taking these two mechanisms off the list keeps the password login from choosing them.
        // The OAuth2 path passes its own SASL mechanism and does not use this list.
        client.AuthenticationMechanisms.Remove("NTLM");

        // Authentifizieren
        if (account.AuthType == AuthType.OAuth2)
        {
            // For OAuth2 the decrypted stored credential is the access token.
            await AuthenticateOAuth2Async(client, account, ct);
        }
        else
        {
            // An empty or null result raises a plain Exception, which SyncAllAsync turns into a
            // SyncError carrying this message.
            var password = CredentialService.Decrypt(account.EncryptedCredential);
            // The login name is EffectiveUsername, not the email address.
            var authUsername = account.EffectiveUsername;
            if (string.IsNullOrEmpty(password))
                throw new Exception("Passwort konnte nicht entschlüsselt werden. Bitte Konto löschen und neu anlegen.");
            await client.AuthenticateAsync(authUsername, password, ct);
        }

        // Current and Total are 0 in status-only messages like this, so listeners cannot derive a
        // fraction from them.
        RaiseSyncProgress(account.EmailAddress, "Verbunden", 0, 0);

        // Letzten Sync-Status laden
        var syncState = JsonSerializer.Deserialize<Dictionary<string, string>>(account.LastSyncState)
                     ?? new Dictionary<string, string>();

        // Ordner synchronisieren
        var foldersToSync = account.FoldersToSync.Split(';', StringSplitOptions.RemoveEmptyEntries);
        // LastSyncState must hold a JSON object of strings; the fallback covers only a literal
        // JSON null. Folder names are split on semicolons with empty entries dropped, so
        // "INBOX;;Sent" yields INBOX and Sent. Each folder writes its own key into the shared
        // dictionary.
        foreach (var folderName in foldersToSync)
        {
            // Cancellation between folders ends the loop without throwing, and the state gathered
            // so far is still serialised and saved below.
            if (ct.IsCancellationRequested) break;
            try
            {
                await SyncFolderAsync(client, account, folderName.Trim(), syncState, ct);
            }
            catch (FolderNotFoundException)
            {
                // Ordner existiert nicht – versuche alternative Namen
                var altName = await ResolveFolderNameAsync(client, folderName.Trim(), ct);
                // If SyncFolderAsync still throws FolderNotFoundException, the name goes through
                // ResolveFolderNameAsync and the folder is synced once more under the server's
                // name. Its high-water mark is then stored under that resolved name. A null result
                // skips the folder without a message.
                if (altName != null)
                    await SyncFolderAsync(client, account, altName, syncState, ct);
            }
        }

        // Sync-Status speichern
        account.LastSyncState = JsonSerializer.Serialize(syncState);
        account.LastSyncAt = DateTime.UtcNow;
        // Timestamp and state are written together in one repository call.
        _db.UpdateAccountSyncState(account.Id, account.LastSyncState, account.LastSyncAt.Value);

        // Disconnect with a logout. SyncCompleted fires only when every step above succeeded.
        await client.DisconnectAsync(true, ct);
        SyncCompleted?.Invoke(this, new SyncCompletedEventArgs { AccountEmail = account.EmailAddress });
    }

    /// <summary>
    /// Synchronisiert einen spezifischen IMAP-Ordner
    /// </summary>
    private async Task SyncFolderAsync(ImapClient client, Account account, string folderName,
        Dictionary<string, string> syncState, CancellationToken ct)
    {
        // The folder is found in one of three ways: INBOX always maps to client.Inbox whatever the
        // casing, Sent prefers the SPECIAL-USE folder and falls back to the literal name, and any
        // other name is looked up by full name.
        IMailFolder? folder = null;
        
        // Gmail nutzt andere Ordnernamen – mache Fallback-Versuche
        try
        {
            if (folderName.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
            {
                folder = client.Inbox;
            }
            else if (folderName.Equals("Sent", StringComparison.OrdinalIgnoreCase))
            {
                // This lookup can return null, in which case the configured name is tried as
                // given.
                folder = client.GetFolder(SpecialFolder.Sent);
                if (folder == null)
                    folder = client.GetFolder(folderName);
            }
            else
            {
                folder = client.GetFolder(folderName);
            }
        }
        catch (Exception ex)
        {
            // Fallback: Suche Ordner mit Wildcard
            var alternatives = await ResolveFolderNameAsync(client, folderName, ct);
            // Any exception from the lookups above leads to the variant search. If the resolved
            // name then fails in GetFolder, that exception leaves this method.
            if (alternatives != null)
                folder = client.GetFolder(alternatives);
        }
        
        // A missing folder ends the method with only a progress message, and its entry in
        // syncState stays as it was.
        if (folder == null)
        {
            RaiseSyncProgress(account.EmailAddress, $"Ordner '{folderName}' nicht gefunden", 0, 0);
            return;
        }

        // The folder is opened read-only; its Count becomes the Total of the next progress
        // message.
        await folder.OpenAsync(FolderAccess.ReadOnly, ct);
        RaiseSyncProgress(account.EmailAddress, $"Synchronisiere {folderName}...", 0, folder.Count);

        // Letzte bekannte UID
        uint lastUidValue = 0;
        // The stored value is the highest UID handled in this folder. A missing or unparsable
        // entry leaves 0, which imports every message.
        if (syncState.TryGetValue(folderName, out var lastUidStr))
            uint.TryParse(lastUidStr, out lastUidValue);

        // Nur neue Nachrichten holen
        IList<UniqueId> uids;
        try
        {
            // All UIDs are fetched and the filtering by the stored mark happens locally.
            uids = await folder.SearchAsync(SearchQuery.All, ct);
        }
        catch
        {
            // Fallback: die UIDs aller Nachrichten per FETCH
            uids = folder.Count > 0
                ? (await folder.FetchAsync(0, -1, MessageSummaryItems.UniqueId, ct)).Select(m => m.UniqueId).ToList()
                : new List<UniqueId>();
        }
        // Example: stored mark 120, server UIDs 118, 121 and 125, so the new list is 121 and 125.
        // With a mark of 0 every UID is taken.
        var newUids = lastUidValue > 0
            ? uids.Where(u => u.Id > lastUidValue).ToList()
            : uids.ToList();

        // Returning here leaves the stored mark for this folder unchanged.
        if (newUids.Count == 0)
        {
            RaiseSyncProgress(account.EmailAddress, $"{folderName}: Keine neuen Nachrichten", 0, 0);
            return;
        }

        RaiseSyncProgress(account.EmailAddress, $"{folderName}: {newUids.Count} neue Nachrichten", 0, newUids.Count);

        // Starting at the old mark means that if the very first message fails, the stored value
        // stays where it was.
        var maxUidValue = lastUidValue;
        int importedCount = 0;
        int skippedCount = 0;
        // Once set, this flag stays set for the rest of the folder, which stops the mark from
        // advancing further.
        bool failed = false;

        // In Batches verarbeiten (50 Nachrichten pro Batch)
        for (int i = 0; i < newUids.Count; i += 50)
        {
            // Cancellation throws here rather than breaking, so this folder's mark is not written
            // and the exception propagates out of SyncAccountAsync.
            ct.ThrowIfCancellationRequested();

            // Example: 120 new UIDs give batches starting at 0, 50 and 100 with 50, 50 and 20
            // messages.
            var batch = newUids.Skip(i).Take(50).ToList();

            foreach (var msgUid in batch)
            {
                ct.ThrowIfCancellationRequested();

                Email? email = null;
                try
                {
                    // Downloads the whole message by UID.
                    var message = await folder.GetMessageAsync(msgUid, ct);
                    email = _parser.ParseMimeMessage(message, account.Id, account.EmailAddress);
                    // The server's full folder path is stored, not the configured name.
                    email.Folder = folder.FullName;

                    // Netto-new: Prüfe ob Nachricht bereits existiert
                    var existing = _db.InsertEmail(email);
                    // A positive return is taken as a new row, and the lines below use email.Id
                    // for the file and attachment rows. Zero or less counts the message as already
                    // stored and skips it.
                    if (existing > 0)
                    {
                        // EML-Datei generieren mit eindeutigem Dateinamen
                        email.EmlFileName = email.GenerateFileNameWithId();
                        var emlPath = Path.Combine(_emlStoragePath, email.EmlFileName);
                        _parser.SaveAsEml(message, emlPath, email);
                        _db.UpdateEmlFileName(email.Id, email.EmlFileName, email.FileSize);

                        // Anhänge speichern
                        foreach (var att in email.Attachments)
                        {
                            att.EmailId = email.Id;
                            // Each attachment row points to the EML file of its message rather
                            // than to a separate file.
                            att.FilePath = emlPath;
                            _db.InsertAttachment(att);
                        }

                        importedCount++;
                    }
                    else
                    {
                        skippedCount++;
                    }
                }
                catch (Exception)
                {
                    // A row whose file could not be written is removed again, so that the next run
                    // stores the message whole.
                    if (email is { Id: > 0 })
                        _db.DeleteEmail(email.Id);
                    skippedCount++;
                    failed = true;
                }

                // The high-water mark advances for every UID handled up to the first message that
                // threw, so that message and those after it are fetched again on the next run;
                // the ones already stored are then skipped as existing.
                if (!failed && msgUid.Id > maxUidValue)
                    maxUidValue = msgUid.Id;

                // Position across all batches: with i = 50 and the third message of a batch (index
                // 2), currentIdx is 53. IndexOf works because UIDs in the list are distinct.
                var currentIdx = i + batch.IndexOf(msgUid) + 1;
                RaiseSyncProgress(account.EmailAddress,
                    $"{folderName}: {currentIdx}/{newUids.Count} ({importedCount} neu)",
                    currentIdx, newUids.Count);
            }
        }

        // Sync-Status aktualisieren
        syncState[folderName] = maxUidValue.ToString();

        // The mark is written under the name this method was called with, the same key read at its
        // start. The skipped count includes both already stored and failed messages.
        RaiseSyncProgress(account.EmailAddress,
            $"{folderName}: Fertig – {importedCount} importiert, {skippedCount} übersprungen",
            newUids.Count, newUids.Count);
    }

    /// <summary>
    /// Versucht Ordnernamen zu finden (Gmail vs Outlook vs Apple)
    /// </summary>
    private async Task<string?> ResolveFolderNameAsync(ImapClient client, string folderName, CancellationToken ct)
    {
        // Only Sent, Trash and Drafts have variant lists. Any other name returns null before the
        // server is contacted.
        string[] sentVariants = { "Sent", "Sent Messages", "Sent Items", "Gesendet", "Gesendete Elemente", "[Gmail]/Sent Mail", "INBOX.Sent" };
        string[] trashVariants = { "Trash", "Deleted Items", "Papierkorb", "Gelöschte Elemente", "[Gmail]/Trash", "INBOX.Trash" };
        string[] draftsVariants = { "Drafts", "Entwürfe", "[Gmail]/Drafts", "INBOX.Drafts" };

        string[] variants;
        if (folderName.Equals("Sent", StringComparison.OrdinalIgnoreCase)) variants = sentVariants;
        else if (folderName.Equals("Trash", StringComparison.OrdinalIgnoreCase)) variants = trashVariants;
        else if (folderName.Equals("Drafts", StringComparison.OrdinalIgnoreCase)) variants = draftsVariants;
        else return null;

        // Wildcard-Suche über alle Ebenen, auch verschachtelte Ordner wie "INBOX.Sent"
        var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0], cancellationToken: ct);
        // Every folder in the first personal namespace is listed, and variants are tried in array
        // order, so an earlier entry wins. For Sent, a folder named "Sent" beats "[Gmail]/Sent
        // Mail". A folder matches case-insensitively on its full path or on its own name.
        foreach (var variant in variants)
        {
            try
            {
                var match = folders.FirstOrDefault(f => f.FullName.Equals(variant, StringComparison.OrdinalIgnoreCase)
                                                       || f.Name.Equals(variant, StringComparison.OrdinalIgnoreCase));
                if (match != null) return match.FullName;
            }
            catch { }
        }
        // Null when no variant matches, which callers treat as a folder to skip.
        return null;
    }

    /// <summary>
    /// OAuth2-Authentifizierung
    /// </summary>
    private async Task AuthenticateOAuth2Async(ImapClient client, Account account, CancellationToken ct)
    {
        // The decrypted credential is sent as the OAuth2 token, with the account email as user
        // name. The password path uses EffectiveUsername instead.
        var accessToken = CredentialService.Decrypt(account.EncryptedCredential);
        var oauth2 = new MailKit.Security.SaslMechanismOAuth2(account.EmailAddress, accessToken);
        await client.AuthenticateAsync(oauth2, ct);
    }

    /// <summary>
    /// Testet ein IMAP-Konto ohne zu synchronisieren
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(
        string server, int port, bool useSsl, string username, string password,
        AuthType authType, CancellationToken ct = default)
    {
        // All flags start false and are set as each stage passes, so the caller can see how far
        // the test got.
        var result = new ConnectionTestResult();

        try
        {
            using var client = new ImapClient();

            await client.ConnectAsync(server, port,
                useSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls, ct);
            result.ConnectOk = true;

            // XOAUTH2 wird immer angeboten – für Basic-Server bringt das nur Ablehnung. Vor Authenticate entfernen.
            client.AuthenticationMechanisms.Remove("XOAUTH2");
            client.AuthenticationMechanisms.Remove("NTLM");

            // For OAuth2 the password field carries the access token, as in AuthenticateOAuth2Async.
            if (authType == AuthType.OAuth2)
                await client.AuthenticateAsync(new SaslMechanismOAuth2(username, password), ct);
            else
                await client.AuthenticateAsync(username, password, ct);
            // OAuth2 and password logins both count as passed here.
            result.AuthOk = true;

            // Root-Ordner-Hierarchie
            var folders = await client.GetFolder(client.PersonalNamespaces[0]).GetSubfoldersAsync(true, ct);

            // Message-Counts überspringen: auf Shared-Mailboxen mit grossen Archiv-Ordnern kann folder.Count
            // ewig dauern (einige grosse Archivordner blocken STATUS-Befehl). Erst beim Sync relevant.
            // INBOX comes from the listing on many servers and is added below with its count.
            result.Folders = folders.Where(f => !f.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
                                    .Select(f => new FolderInfo
            {
                FullName = f.FullName,
                Name = f.Name,
                MessageCount = 0
            }).ToList();

            // A STATUS request fills INBOX's Count without opening the folder. It is the only
            // folder that gets a real message count.
            await client.Inbox.StatusAsync(StatusItems.Count, ct);
            // The listing asks for subscribed direct subfolders of the first personal namespace.
            // INBOX is inserted at index 0, so it always comes first.
            result.Folders.Insert(0, new FolderInfo
            {
                FullName = "INBOX",
                Name = "INBOX",
                MessageCount = client.Inbox.Count
            });

            // Gesendet-Ordner automatisch über SpecialFolder erkennen (RFC 6154 XLIST/SPECIAL-USE)
            try
            {
                // DetectedSentFolder stays null when no folder is returned or the call throws.
                var sentFolder = client.GetFolder(SpecialFolder.Sent);
                if (sentFolder != null) result.DetectedSentFolder = sentFolder.FullName;
            }
            catch { /* Server ohne SPECIAL-USE -> bleibt leer, Fallback greift beim Sync */ }

            // Success is set before the logout; if DisconnectAsync throws, the general catch adds
            // an ErrorMessage while Success stays true.
            result.Success = true;
            await client.DisconnectAsync(true, ct);
        }
        catch (AuthenticationException authEx)
        {
            // Authentication runs only after a connect has succeeded, so ConnectOk is set again
            // here for clarity of the result.
            result.ConnectOk = true;
            result.ErrorMessage = $"Authentifizierung fehlgeschlagen: {authEx.Message}";
        }
        catch (Exception ex)
        {
            // Other failures keep whichever flags were reached, such as ConnectOk true with AuthOk
            // false.
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Löscht eine E-Mail direkt auf dem IMAP-Server (markiert als gelöscht + expunge).
    /// Sucht über Message-ID. versucht zuerst den optionalen Ordner-Hinweis, läuft dann alle konfigurierten Ordner ab.
    /// Gibt true wenn auch nur ein Ordner die Nachricht erfolgreich entfernt hat.
    /// </summary>
    public async Task<bool> DeleteFromServerAsync(Account account, string messageId, string? folderHint = null, CancellationToken ct = default)
    {
        // A blank id returns false without connecting.
        if (string.IsNullOrWhiteSpace(messageId)) return false;
        using var client = new ImapClient();

        await client.ConnectAsync(account.ImapServer, account.ImapPort,
            account.UseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls, ct);
        client.AuthenticationMechanisms.Remove("XOAUTH2");
        client.AuthenticationMechanisms.Remove("NTLM");

        if (account.AuthType == AuthType.OAuth2)
            await AuthenticateOAuth2Async(client, account, ct);
        else
        {
            var password = CredentialService.Decrypt(account.EncryptedCredential);
            // The password path logs in with EffectiveUsername, the same as the sync does.
            await client.AuthenticateAsync(account.EffectiveUsername, password, ct);
        }

        // Zu pruefende Ordner-Reihenfolge: Hinweis (falls vorhanden) zuerst, dann alle konfigurierten.
        var configured = account.FoldersToSync.Split(';', StringSplitOptions.RemoveEmptyEntries)
                                             .Select(f => f.Trim())
                                             .ToList();
        // Example: hint "Archive" with configured "INBOX;Archive;Sent" gives Archive, INBOX, Sent.
        // The hint is not duplicated.
        var orderedFolders = new List<string>();
        if (!string.IsNullOrWhiteSpace(folderHint))
        {
            orderedFolders.Add(folderHint!);
            orderedFolders.AddRange(configured.Where(f => !f.Equals(folderHint, StringComparison.OrdinalIgnoreCase)));
        }
        else
            orderedFolders.AddRange(configured);

        bool deleted = false;
        foreach (var folderName in orderedFolders)
        {
            // The search stops after the first folder where a deletion succeeded.
            if (deleted) break;
            ct.ThrowIfCancellationRequested();

            IMailFolder? folder = null;
            try
            {
                if (folderName.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
                    folder = client.Inbox;
                else if (folderName.Equals("Sent", StringComparison.OrdinalIgnoreCase))
                {
                    // For Sent, SPECIAL-USE is tried first, and the known names only when that
                    // throws. A null result leaves the folder null, and it is skipped below.
                    try { folder = client.GetFolder(SpecialFolder.Sent); }
                    catch
                    {
                        // SPECIAL-USE nicht verfuegbar -> Fallback ueber bekannte Namen
                        var alt = await ResolveFolderNameAsync(client, "Sent", ct);
                        if (alt != null) folder = client.GetFolder(alt);
                    }
                }
                else
                    folder = client.GetFolder(folderName);
            }
            catch
            {
                // A folder that cannot be looked up is skipped.
                continue;
            }

            if (folder == null) continue;

            // Any error while opening, searching or deleting in one folder is swallowed, and the
            // next folder is tried.
            try
            {
                // Read-write access is needed to set flags and expunge.
                await folder.OpenAsync(FolderAccess.ReadWrite, ct);
                // Angle brackets are added when missing: abc@host becomes <abc@host>.
                var searchValue = messageId.StartsWith("<") ? messageId : $"<{messageId}>";
                // The header search matches by substring, and every UID it returns is flagged.
                var uids = await folder.SearchAsync(SearchQuery.HeaderContains("Message-Id", searchValue), ct);
                if (uids.Count > 0)
                {
                    await folder.AddFlagsAsync(uids, MessageFlags.Deleted, true, ct);
                    // EXPUNGE removes every message in the folder that carries the Deleted flag,
                    // not only those flagged just above.
                    await folder.ExpungeAsync(ct);
                    deleted = true;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                folder = null;
            }
        }

        // Disconnects after the loop whether or not anything was deleted.
        await client.DisconnectAsync(true, ct);
        return deleted;
    }

    public void CancelSync()
    {
        // Does nothing before the first SyncAllAsync run. Afterwards it cancels the linked source
        // of the latest run.
        _syncCts?.Cancel();
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread, so a slow handler delays the sync.
    /// </summary>
    private void RaiseSyncProgress(string account, string message, int current, int total)
    {
        SyncProgress?.Invoke(this, new SyncProgressEventArgs
        {
            AccountEmail = account,
            Message = message,
            Current = current,
            Total = total
        });
    }

    public void Dispose()
    {
        // Cancels a running sync before disposing its source.
        _syncCts?.Cancel();
        _syncCts?.Dispose();
    }
}

/// <summary>Sync-Fortschritt</summary>
public class SyncProgressEventArgs : EventArgs
{
    public string AccountEmail { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// 0 in status messages; during an import it runs from 1 up to Total.
    /// </summary>
    public int Current { get; set; }
    public int Total { get; set; }
}

/// <summary>Sync abgeschlossen</summary>
public class SyncCompletedEventArgs : EventArgs
{
    public string AccountEmail { get; set; } = string.Empty;
}

/// <summary>Sync-Fehler</summary>
public class SyncErrorEventArgs : EventArgs
{
    public string AccountEmail { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public Exception? Exception { get; set; }
}

/// <summary>Ergebnis eines Verbindungstests</summary>
public class ConnectionTestResult
{
    /// <summary>
    /// True only when connect, login, folder listing and the INBOX count all succeeded.
    /// </summary>
    public bool Success { get; set; }
    public bool ConnectOk { get; set; }
    public bool AuthOk { get; set; }
    public string? ErrorMessage { get; set; }
    public List<FolderInfo> Folders { get; set; } = new();
    /// <summary>Per IMAP SPECIAL-USE (XLIST \SentMail) erkannter Gesendet-Ordner; null wenn Server den Hinweis nicht gibt</summary>
    public string? DetectedSentFolder { get; set; }
}

/// <summary>Info über einen IMAP-Ordner</summary>
public class FolderInfo
{
    public string FullName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// 0 for every folder except INBOX.
    /// </summary>
    public int MessageCount { get; set; }
}
