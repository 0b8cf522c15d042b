/*
 * Obtains a compiler archive at a destination path by copying a local archive or by downloading it
 * over HTTP with resume and retries, and accepts it only after its byte length and SHA-256 hash
 * match the expected values. Run drives the process: it writes into a sibling ".new" file, calls
 * Transfer once per attempt, and moves that file over the destination only after Verify passes.
 * Transfer sends a GET request, ranged when a partial file exists. It checks the status and
 * Content-Range against the expected size, then streams to disk under an idle timeout. On
 * cancellation the partial file is deleted and a new cancellation exception is raised.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Outbreak.Launcher;

static class CompilerDownload
{
    /// <summary>
    /// The length check runs first and short-circuits, so the hash is computed only for a file of
    /// the right size. The hex comparison ignores case, so the expected hash may be upper or lower
    /// case.
    /// </summary>
    static async Task Verify(string path, long bytes, string sha256, CancellationToken cancel)
    {
        await using var file = File.OpenRead(path);
        if (file.Length != bytes || !Convert.ToHexString(await SHA256.HashDataAsync(file, cancel))
            .Equals(sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Compiler download failed size or SHA-256 verification.");
    }

    internal static async Task Run(HttpClient client, Uri url, string destination, long bytes, string sha256,
        CompilerDownloadOptions options, IProgress<ImportProgress>? progress, CancellationToken cancel,
        string? localArchive = null, TimeSpan? retryDelay = null)
    {
        // Data is written beside the destination, so an incomplete file never carries the
        // destination's name.
        string candidate = destination + ".new";
        try
        {
            // When the destination already exists, nothing is fetched and only verification runs.
            if (!File.Exists(destination))
            {
                if (localArchive != null)
                {
                    progress?.Report(new(0, bytes, "Copying build tools", "Copying compiler"));
                    await using var input = File.OpenRead(localArchive);
                    await using var output = File.Create(candidate);
                    await input.CopyToAsync(output, 1 << 18, cancel);
                    await output.FlushAsync(cancel);
                    // Disposing here closes the handle before Verify reopens the file and
                    // File.Move renames it.
                    await output.DisposeAsync();
                    await Verify(candidate, bytes, sha256, cancel);
                    File.Move(candidate, destination, true);
                    progress?.Report(new(bytes, bytes, "Build tools ready", "Copying compiler"));
                    return;
                }
                Exception? last = null;
                for (int attempt = 0; ; attempt++)
                {
                    // The first attempt always starts clean. A later attempt keeps a partial file
                    // shorter than the expected size and resumes from its length; for example, 30
                    // of 100 bytes present gives offset 30. A missing file, or one that is already
                    // full size or larger, starts again from zero.
                    if (attempt == 0 || !File.Exists(candidate) || new FileInfo(candidate).Length >= bytes)
                        File.Delete(candidate);
                    try
                    {
                        await Transfer(client, url, candidate, bytes, File.Exists(candidate) ? new FileInfo(candidate).Length : 0,
                            options.IdleTimeout, progress, cancel);
                        last = null;
                        break;
                    }
                    catch (Exception exception) when (exception is IOException or HttpRequestException &&
                        attempt < options.Retries && !cancel.IsCancellationRequested)
                        { last = exception; }
                    catch (OperationCanceledException exception) when (!cancel.IsCancellationRequested)
                        { last = exception; if (attempt >= options.Retries) break; }
                    progress?.Report(new((bytes / 45) * 43, bytes, "Reconnecting build tools download", "Downloading compiler"));
                    // The wait doubles on each attempt: 1, 2 and 4 seconds for attempts 0, 1 and
                    // 2. It uses the caller's token, so cancelling ends the wait.
                    await Task.Delay(TimeSpan.FromSeconds(1 << attempt), cancel);
                }
                // The error is still set only when an idle timeout on the final attempt broke out
                // of the loop; IO and HTTP errors on that attempt propagate directly.
                if (last != null) throw new IOException("Compiler download was interrupted. Relaunch to resume.", last);
            }
            // After a download the new file is checked; otherwise the existing destination is
            // re-verified.
            await Verify(File.Exists(candidate) ? candidate : destination, bytes, sha256, cancel);
            if (File.Exists(candidate)) File.Move(candidate, destination, true);
            progress?.Report(new(bytes, bytes, "Build tools ready", "Downloading compiler"));
        }
        catch (OperationCanceledException)
        {
            // Cleanup failures are ignored so that the cancellation, tied to the caller's token,
            // is what surfaces.
            try { File.Delete(candidate); } catch (IOException) { }
            throw new OperationCanceledException("Compiler download was cancelled.", cancel);
        }
    }

    static async Task Transfer(HttpClient client, Uri url, string destination, long bytes, long offset,
        TimeSpan idleTimeout, IProgress<ImportProgress>? progress, CancellationToken cancel)
    {
        // The linked source lets the idle timer cancel the request without cancelling the caller's
        // token.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Identity encoding keeps the transferred bytes equal to the file bytes, so ranges and
        // lengths line up.
        request.Headers.AcceptEncoding.Add(new("identity"));
        if (offset > 0) request.Headers.Range = new(offset, null);
        idle.CancelAfter(idleTimeout);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token);
        // A 200 response means the server ignored the Range header, so the file is rewritten from
        // zero.
        if (response.StatusCode == HttpStatusCode.OK) offset = 0;
        else if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            // A 206 response must cover exactly the remainder of the whole file; with bytes 1000
            // and offset 400 it must read "bytes 400-999/1000".
            if (response.Content.Headers.ContentRange is not { Unit: "bytes", From: var from, To: var to, Length: var total } ||
                from != offset || to != bytes - 1 || total != bytes)
                throw new IOException("Invalid compiler download range response.");
        }
        else
        {
            // EndOfStreamException is an IOException, so Run retries, finds no partial file and
            // starts from zero.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && offset > 0)
            {
                File.Delete(destination);
                throw new EndOfStreamException("Compiler server rejected resume; restarting download.");
            }
            // Error statuses throw HttpRequestException and are retried; any other unexpected
            // success status ends with an IOException.
            response.EnsureSuccessStatusCode();
            throw new IOException("Unexpected compiler download response.");
        }
        // Content-Length is optional, but when present it must equal the bytes still missing.
        if (response.Content.Headers.ContentLength is { } length && length != bytes - offset)
            throw new IOException("Unexpected compiler download size.");

        idle.CancelAfter(idleTimeout);
        await using var input = await response.Content.ReadAsStreamAsync(idle.Token);
        await using var output = new FileStream(destination, offset == 0 ? FileMode.Create : FileMode.Append,
            FileAccess.Write, FileShare.None, 1 << 16, true);
        long received = offset, last = offset;
        progress?.Report(new(received, bytes, offset > 0 ? "Resuming build tools download" : "Downloading build tools automatically",
            "Downloading compiler"));
        byte[] buffer = new byte[1 << 16];
        var reported = Stopwatch.StartNew();
        while (true)
        {
            // The timer is armed only while a read is pending and disarmed afterwards, so slow
            // disk writes don't count as idleness.
            idle.CancelAfter(idleTimeout);
            int count;
            try { count = await input.ReadAsync(buffer, idle.Token); }
            catch (IOException exception) { throw new HttpRequestException("Compiler connection interrupted.", exception); }
            idle.CancelAfter(Timeout.InfiniteTimeSpan);
            if (count == 0) break;
            received += count;
            if (received > bytes) throw new IOException("Compiler download exceeds expected size.");
            await output.WriteAsync(buffer.AsMemory(0, count), cancel);
            // Progress is reported after 512 KiB (1 << 19 bytes) or one second since the last
            // report, whichever comes first.
            if (received - last < 1 << 19 && reported.Elapsed < TimeSpan.FromSeconds(1)) continue;
            progress?.Report(new(received, bytes, "Downloading build tools automatically", "Downloading compiler"));
            last = received; reported.Restart();
        }
        // A stream that ends early throws EndOfStreamException, so the next attempt resumes from
        // the bytes already written.
        if (received != bytes) throw new EndOfStreamException("Compiler download was interrupted.");
    }
}
