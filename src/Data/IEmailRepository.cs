/*
 * Declares the storage contract for emails, their attachments and mail accounts, covering inserts,
 * deletes, searches, threads and statistics. It extends IDisposable, so whoever creates an
 * implementation must dispose it when finished.
 */
using MyMailFinder.Models;

namespace MyMailFinder.Data;

public interface IEmailRepository : IDisposable
{
    void Initialize();
    long InsertEmail(Email email);
    void InsertAttachment(Attachment attachment);
    /// <summary>
    /// Deleting one email returns a nullable string, and deleting several returns a list of
    /// strings.
    /// </summary>
    string? DeleteEmail(long emailId);
    List<string> DeleteEmails(IEnumerable<long> emailIds);
    void UpdateEmlFileName(long emailId, string fileName, long fileSize);
    void SaveNotes(long emailId, string? notes, DateTime? dueDate);
    /// <summary>
    /// Both search forms accept a cancellation token, and here it defaults to none.
    /// </summary>
    List<Email> Search(string searchText, CancellationToken cancellationToken = default);
    List<Email> SearchWithFilter(SearchFilter filter, CancellationToken ct = default);
    List<Email> GetRecentEmails(int count);
    /// <summary>
    /// Takes a whole Email as the anchor rather than an id.
    /// </summary>
    List<Email> GetThread(Email anchor);
    List<Attachment> GetAttachmentsByEmailId(long emailId);
    long GetEmailCount();
    List<string> GetDistinctFolders();
    EmailStats GetStats();
    long InsertAccount(Account account);
    void UpdateAccount(Account account);
    List<Account> GetAccounts();
    void UpdateAccountSyncState(long accountId, string syncState, DateTime lastSyncAt);
    void DeleteAccount(long accountId);
}
