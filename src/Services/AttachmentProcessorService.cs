/*
 * Runs a background queue that reads attachments out of stored .eml files, extracts their text
 * locally or through a remote OCR endpoint, and records one outcome per attachment through
 * SaveAttachmentOcrResult as "Done", "Skipped", "Failed" or "AzurePending". Start launches a
 * single worker that drains an unbounded channel, and also a one-off loader that queues
 * unprocessed attachments from the database. Items also arrive through EnqueueAttachment, and
 * after OnLoginSucceeded from rows left "AzurePending". For each item the worker decodes the
 * matching MIME part, writes it to a temp file so AttachmentTextExtractor can judge its type, then
 * extracts locally or posts the bytes using the credentials stored on the instance. Dispose
 * cancels the shared token, closes the channel and waits briefly for the worker.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using MimeKit;
using MyMailFinder.Data;

namespace MyMailFinder.Services
{
    /// <summary>
    /// Azure-API-Antwort (JSON).
    /// </summary>
    internal class OcrApiResponse
    {
        public bool Erfolg { get; set; }

        public string? ExtractedText { get; set; }

        /// <summary>
        /// Stored with the result as the page count of a successful call.
        /// </summary>
        public int SeitenVerbraucht { get; set; }

        /// <summary>
        /// Passed to RestGuthabenChanged after a successful call.
        /// </summary>
        public int RestGuthaben { get; set; }

        public string? Fehler { get; set; }

        /// <summary>
        /// Read only when Erfolg is false; it turns the outcome into "AzurePending" instead of
        /// "Failed".
        /// </summary>
        public bool KeinGuthaben { get; set; }
    }

    /// <summary>
    /// Ein Queue-Eintrag: Anhang-ID + EmailID + Dateiname + Pfad der EML-Datei.
    /// </summary>
    public record AttachmentQueueItem(
        long AttachmentId,
        long EmailId,
        string FileName,
        string FilePath
    );

    /// <summary>
    /// Hintergrund-Hilfsdienst, der zwei Aufgaben für Anhänge erledigt:
    ///
    /// 1. Aus EML extrahieren — liest den Anhang aus der gespeicherten .eml-Datei
    ///    und extrahiert den Text lokal.
    ///
    /// 2. Nach Azure senden — Anhänge, die lokal nicht extrahiert werden können,
    ///    werden zur OCR an die API gesendet.
    ///
    /// Anhänge ohne vorhandene EML-Datei werden übersprungen.
    /// </summary>
    public class AttachmentProcessorService : IDisposable
    {
        // ── Öffentliche Ereignisse ───────────────────────────────────────
        public event Action<int>? PendingCountChanged;
        /// <summary>
        /// Raised from the worker's thread-pool thread, so subscribers must marshal to a UI thread
        /// themselves; the same holds for the other two events.
        /// </summary>
        public event Action? GuthabenAufgebraucht;
        public event Action<int>? RestGuthabenChanged;

        // ── Konfiguration vom Login ─────────────────────────────────────
        public string? ApiBaseUrl  { get; set; }
        /// <summary>
        /// Read on every remote call; while either value is empty, attachments that need remote OCR
        /// are parked as "AzurePending".
        /// </summary>
        public string? ApiJwtToken { get; set; }

        // ── Intern ──────────────────────────────────────────────────────
        private readonly DatabaseService _db;
        /// <summary>
        /// Unbounded, so TryWrite succeeds until the writer is completed in Dispose; after that,
        /// writes return false and the item is dropped.
        /// </summary>
        private readonly Channel<AttachmentQueueItem> _queue =
            Channel.CreateUnbounded<AttachmentQueueItem>(new UnboundedChannelOptions
            {
                SingleReader = true  // nur ein Konsument — kein Lock nötig
            });
        /// <summary>
        /// Shared by the worker and both enqueue tasks, so one Cancel stops all three.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        private Task? _workerTask;
        /// <summary>
        /// Incremented only by NotifyPendingCount and used to throttle database count queries.
        /// </summary>
        private int _notifyCounter = 0;

        /// <summary>
        /// Nothing runs until Start is called.
        /// </summary>
        public AttachmentProcessorService(DatabaseService db)
        {
            _db = db;
        }

        public void Start()
        {
            // The worker starts first, although the channel would buffer items written before it
            // began reading.
            _workerTask = Task.Run(() => ProcessQueueAsync(_cts.Token));
            // Nach dem Start vorhandene unverarbeitete Anhänge einreihen
            _ = Task.Run(() => EnqueuePendingFromDatabaseAsync(_cts.Token));
        }

        public void EnqueueAttachment(long attachmentId, long emailId, string fileName, string filePath)
        {
            // The bool result is ignored; after Dispose the item is silently lost.
            _queue.Writer.TryWrite(new AttachmentQueueItem(attachmentId, emailId, fileName, filePath));
        }

        public void OnLoginSucceeded(string apiBaseUrl, string jwtToken)
        {
            // Credentials are set before the re-queue task starts, so re-queued items see them.
            ApiBaseUrl  = apiBaseUrl;
            ApiJwtToken = jwtToken;
            // Auf Azure ausstehende Anhänge einreihen
            _ = Task.Run(() => EnqueueAzurePendingAsync(_cts.Token));
        }

        // ── Worker-Schleife ──────────────────────────────────────────────
        private async Task ProcessQueueAsync(CancellationToken ct)
        {
            // Cancellation while waiting here throws out of the loop instead of reaching the catch
            // below; Dispose's guarded Wait absorbs it.
            await foreach (var item in _queue.Reader.ReadAllAsync(ct))
            {
                if (ct.IsCancellationRequested) break;
                try
                {
                    await ProcessAttachmentAsync(item, ct);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation rethrown from the remote call ends the worker for good; later
                    // items stay unprocessed in the channel.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is recorded against the item and the loop moves on.
                    _db.SaveAttachmentOcrResult(item.AttachmentId, item.EmailId, null, "Failed", 0, ex.Message);
                }

                NotifyPendingCount();
            }
        }

        // ── Ein Anhang verarbeiten ───────────────────────────────────────
        /// <summary>
        /// Schritte:
        /// A) Bytes des Anhangs aus der .eml extrahieren
        /// B) Extraktionsstrategie wählen:
        ///    - Nicht unterstützt → überspringen
        ///    - RequiresAzure     → Azure
        ///    - Sonst lokal extrahieren; bei nicht lokalem Ergebnis → Azure
        /// </summary>
        private async Task ProcessAttachmentAsync(AttachmentQueueItem item, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // A missing or empty path is recorded as "Skipped", not "Failed", so the item is not
            // treated as an error.
            if (string.IsNullOrEmpty(item.FilePath) || !System.IO.File.Exists(item.FilePath))
            {
                _db.SaveAttachmentOcrResult(item.AttachmentId, item.EmailId, null, "Skipped", 0,
                    "EML-Datei nicht gefunden");
                return;
            }

            // 1. Bytes des Anhangs aus der EML extrahieren
            byte[]? dateiBytes;
            try
            {
                // .Load ist I/O-gebunden, in Task.Run zur Vorsicht ausführen
                var msg = await Task.Run(
                    () => MimeMessage.Load(item.FilePath), ct);

                dateiBytes = null;
                foreach (var part in msg.Attachments)
                {
                    // The file name comes from Content-Disposition or else the part's own name,
                    // compared case-insensitively, so "Report.PDF" matches "report.pdf"; the first
                    // match wins.
                    var name = part.ContentDisposition?.FileName ?? (part as MimeKit.MimePart)?.FileName ?? string.Empty;
                    if (!name.Equals(item.FileName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A matching part that is not a MimePart, such as an attached message, ends
                    // the search with no bytes, which becomes "Skipped" below.
                    if (part is not MimePart mimePart)
                        break;
                    using var ms = new System.IO.MemoryStream();
                    // With null content the stream stays empty, giving a zero-length array that is
                    // also skipped.
                    mimePart.Content?.DecodeTo(ms);
                    dateiBytes = ms.ToArray();
                    break;
                }
            }
            catch (Exception ex)
            {
                // Load or decode errors are recorded as "Failed" with the exception text.
                _db.SaveAttachmentOcrResult(item.AttachmentId, item.EmailId, null, "Failed", 0,
                    $"EML lesen fehlgeschlagen: {ex.Message}");
                return;
            }

            if (dateiBytes == null || dateiBytes.Length == 0)
            {
                _db.SaveAttachmentOcrResult(item.AttachmentId, item.EmailId, null, "Skipped", 0,
                    "Anhang nicht in EML gefunden");
                return;
            }

            // 2. In Temp-Datei schreiben für lokale Extraktion
            var ext      = System.IO.Path.GetExtension(item.FileName).ToLowerInvariant();
            // Named by attachment id plus the lowercased extension, e.g. id 42 and "Scan.PDF" give
            // "mmf_42.pdf", so the extractor can choose by extension.
            var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"mmf_{item.AttachmentId}{ext}");
            try
            {
                await System.IO.File.WriteAllBytesAsync(tempPath, dateiBytes, ct);

                // 3. Strategie entsprechend Dateityp wählen
                if (!AttachmentTextExtractor.IsSupported(tempPath))
                {
                    _db.SaveAttachmentOcrResult(item.AttachmentId, item.EmailId, null, "Skipped", 0,
                        "Format nicht unterstützt");
                    return;
                }

                // These types skip local extraction and go straight to the remote call with the
                // original bytes.
                if (AttachmentTextExtractor.RequiresAzure(tempPath))
                {
                    // Direkt über Azure
                    await ProcessViaAzureAsync(item, dateiBytes, ct);
                    return;
                }

                // Lokale Extraktion
                var extraction = await Task.Run(
                    () => AttachmentTextExtractor.ExtractText(tempPath), ct);

                // Success only means Error is null; a result with no text can still be successful.
                if (!extraction.Success)
                {
                    _db.SaveAttachmentOcrResult(item.AttachmentId, item.EmailId, null, "Failed", 0, extraction.Error);
                    return;
                }

                if (extraction.IsLocal)
                {
                    // Whitespace-only or missing text counts as "Skipped"; local extraction always
                    // records 0 pages.
                    var status = string.IsNullOrWhiteSpace(extraction.Text) ? "Skipped" : "Done";
                    _db.SaveAttachmentOcrResult(item.AttachmentId, item.EmailId, extraction.Text, status, 0);
                }
                else
                {
                    // The extractor returned IsLocal false, so the bytes are sent for remote OCR
                    // instead.
                    await ProcessViaAzureAsync(item, dateiBytes, ct);
                }
            }
            finally
            {
                // Runs on every exit path, including the early returns and the remote call; delete
                // errors are ignored.
                try { System.IO.File.Delete(tempPath); } catch { /* best-effort */ }
            }
        }

        /// <summary>
        /// Sendet Anhang-Bytes an POST /api/ocr/analyze und speichert das Ergebnis in der DB.
        /// </summary>
        private async Task ProcessViaAzureAsync(
            AttachmentQueueItem item, byte[] dateiBytes, CancellationToken ct)
        {
            // Without credentials nothing is sent; these rows are re-queued by the next
            // OnLoginSucceeded.
            if (string.IsNullOrEmpty(ApiBaseUrl) || string.IsNullOrEmpty(ApiJwtToken))
            {
                _db.SaveAttachmentOcrResult(item.AttachmentId, item.EmailId,
                    null, "AzurePending", 0);
                return;
            }

            try
            {
                // A new client per attachment with a three-minute limit per request.
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
                http.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", ApiJwtToken);

                // The body carries the original file name and the bytes as a Base64 string.
                var payload = new
                {
                    fileName     = item.FileName,
                    fileBytesB64 = Convert.ToBase64String(dateiBytes)
                };

                using var response = await http.PostAsJsonAsync(
                    ApiBaseUrl.TrimEnd('/') + "/api/ocr/analyze", payload, ct);

                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status is stored with its code and body, e.g. "API HTTP 500:
                    // …".
                    var body = await response.Content.ReadAsStringAsync(ct);
                    _db.SaveAttachmentOcrResult(item.AttachmentId, item.EmailId, null,
                        "Failed", 0, $"API HTTP {(int)response.StatusCode}: {body}");
                    return;
                }

                var json   = await response.Content.ReadAsStringAsync(ct);
                // Case-insensitive matching lets "erfolg" or "Erfolg" bind to the same property.
                var result = JsonSerializer.Deserialize<OcrApiResponse>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // Deserialize returns null when the body is the JSON literal null.
                if (result == null)
                {
                    _db.SaveAttachmentOcrResult(item.AttachmentId, item.EmailId,
                        null, "Failed", 0, "Leere API-Antwort");
                    return;
                }

                if (!result.Erfolg)
                {
                    if (result.KeinGuthaben)
                    {
                        // Running out is parked as "AzurePending" rather than "Failed", so a later
                        // login retries the item.
                        _db.SaveAttachmentOcrResult(item.AttachmentId, item.EmailId,
                            null, "AzurePending", 0, "Kein Seitenguthaben");
                        GuthabenAufgebraucht?.Invoke();
                        return;
                    }
                    _db.SaveAttachmentOcrResult(item.AttachmentId, item.EmailId,
                        null, "Failed", 0, result.Fehler ?? "Unbekannter API-Fehler");
                    return;
                }

                // Erfolg
                var status = string.IsNullOrWhiteSpace(result.ExtractedText) ? "Skipped" : "Done";
                // Pages consumed are stored only on this path; every other path stores 0.
                _db.SaveAttachmentOcrResult(item.AttachmentId, item.EmailId,
                    result.ExtractedText, status, result.SeitenVerbraucht);
                RestGuthabenChanged?.Invoke(result.RestGuthaben);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the worker loop's handler ends the loop.
                throw;
            }
            catch (Exception ex)
            {
                _db.SaveAttachmentOcrResult(item.AttachmentId, item.EmailId,
                    null, "Failed", 0, $"API-Fehler: {ex.Message}");
            }
        }

        // ── Bereits in der DB vorhandene, unverarbeitete Anhänge einreihen (nach dem Start) ──
        private async Task EnqueuePendingFromDatabaseAsync(CancellationToken ct)
        {
            // Waits 500 ms; cancellation during the wait or the loop ends this task with an
            // exception nobody observes.
            await Task.Delay(500, ct);
            var pending = _db.GetPendingAttachments();
            if (pending.Count == 0) return;
            foreach (var (attachmentId, emailId, fileName, filePath) in pending)
            {
                ct.ThrowIfCancellationRequested();
                _queue.Writer.TryWrite(new AttachmentQueueItem(attachmentId, emailId, fileName, filePath));
            }
            // Counts as one throttled call, as at the end of the Azure re-queue.
            NotifyPendingCount();
        }

        // ── Anhänge einreihen, die auf Azure ausstehend sind (nach Login) ─
        private async Task EnqueueAzurePendingAsync(CancellationToken ct)
        {
            // Waits one second before querying rows left "AzurePending".
            await Task.Delay(1000, ct);
            var pending = _db.GetAzurePendingAttachments();
            if (pending.Count == 0) return;
            foreach (var (attachmentId, emailId, fileName, filePath) in pending)
            {
                ct.ThrowIfCancellationRequested();
                _queue.Writer.TryWrite(new AttachmentQueueItem(attachmentId, emailId, fileName, filePath));
            }
            NotifyPendingCount();
        }

        // ── Zähler-Benachrichtigung gebündelt ────────────────────────────
        private void NotifyPendingCount()
        {
            // Only every tenth call queries the database: calls 1 to 9 return here and call 10
            // reports the count.
            if (++_notifyCounter % 10 != 0) return;
            try
            {
                // Errors from the count query or from handlers are swallowed.
                var count = _db.GetPendingAttachmentCount();
                PendingCountChanged?.Invoke(count);
            }
            catch
            {
                // Nicht kritisch.
            }
        }

        public void Dispose()
        {
            // Cancel first so in-flight work and the enqueue tasks stop, then complete the writer
            // so ReadAllAsync can finish.
            _cts.Cancel();
            _queue.Writer.TryComplete();
            // Waits at most five seconds; a canceled or faulted worker task is ignored.
            try { _workerTask?.Wait(TimeSpan.FromSeconds(5)); } catch { }
            _cts.Dispose();
        }
    }
}
