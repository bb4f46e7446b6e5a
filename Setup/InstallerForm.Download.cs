/*
 * Fetches package archives into local target files, checks them, and moves extracted zip content
 * into a transaction's candidate directory. A package reaches its target in one of three ways: a
 * local file copy, a resumable HTTP download, or a byte-range fetch of one member of a remote
 * container index. That container fetch uses zip compression methods 0 (stored) and 8 (deflate),
 * and large stored members are split across parallel chunk workers. Every transfer reports through
 * UpdateDownloadProgress, offset by completedBefore, and polls cancellation. After download,
 * archives are checked by SHA-256 and runtime packages also by per-file hashes from their identity
 * manifest. Extraction is two-step: PreExtractPackageForParallelCommit builds a verified staging
 * tree, and CommitPreExtractedPackageToCandidate later moves it into place under
 * candidateMoveLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class InstallerForm : Form, IInstallerExecutionHost {
  /// <summary>
  /// Copies a local file into the target in 1 MB blocks through OpenOwnedDownloadTarget, passing
  /// false for the flag that the resuming paths set to append; cancellation is checked after every
  /// block read.
  /// </summary>
  private void CopyLocalPackage(PackageInfo package, string source, string target, long completedBefore, PreparedPayloadWorkspace workspace = null) {
    using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
    using (var output = OpenOwnedDownloadTarget(target, false, workspace)) {
      var buffer = new byte[1024 * 1024];
      long written = 0;
      var sw = Stopwatch.StartNew();
      long lastUiMs = 0;
      int read;
      while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
        ThrowIfCanceled();
        output.Write(buffer, 0, read);
        written += read;
        // Progress is throttled: lastUiMs is moved 100 ms past the current time after each report,
        // so there are at most about ten updates a second. The first block always reports because
        // lastUiMs starts at 0, and the 0.001 s floor keeps the speed division finite.
        if (sw.ElapsedMilliseconds >= lastUiMs) {
          UpdateDownloadProgress(completedBefore + written, written / Math.Max(0.001, sw.Elapsed.TotalSeconds));
          lastUiMs = sw.ElapsedMilliseconds + 100;
        }
      }
      // Flush(true) pushes the data to disk before the final report, whose speed of 0 marks the
      // package as finished.
      output.Flush(true);
      UpdateDownloadProgress(completedBefore + written, 0);
    }
  }

  /// <summary>
  /// Fetches one member of the remote container into target, looked up by package.url with
  /// backslashes turned into slashes. Each of up to five attempts re-reads the index and
  /// re-measures the partial file, so resume state is rebuilt after every failure.
  /// </summary>
  private void DownloadRemoteContainerMember(PackageInfo package, string target, long completedBefore, PreparedPayloadWorkspace workspace) {
    string entryPath = (package.url ?? "").Replace('\\', '/');
    int attempt = 1;
    while (true) {
      try {
        RemoteContainerIndex index = options.RemoteContainer;
        RemoteContainerMember member;
        if (index == null || !index.Entries.TryGetValue(entryPath, out member))
          throw new InvalidDataException("REMOTE_CONTAINER_MEMBER_MISSING:" + entryPath);
        // Only stored (0) and deflate (8) members can be written; any other method fails the
        // attempt, and the outer loop retries it.
        if (member.Method != 0 && member.Method != 8)
          throw new InvalidDataException("REMOTE_CONTAINER_MEMBER_UNSUPPORTED_METHOD:" + entryPath + ":" + member.Method);
        long dataOffset = index.ResolveMemberDataOffset(member);
        long uncompressedSize = member.UncompSize;
        // A package.size of zero or less skips this check; otherwise the index's uncompressed size
        // must match exactly.
        if (package.size > 0 && uncompressedSize != package.size) throw new InvalidDataException("REMOTE_CONTAINER_MEMBER_SIZE_MISMATCH:" + entryPath);
        string existingIdentity;
        // existing is the length of a plain file already at target. Its identity is kept so that
        // an append later can confirm it is still the same file.
        long existing = GenerationPath.TryGetPlainFileIdentity(target, out existingIdentity) ? new FileInfo(target).Length : 0;
        // A partial deflate output cannot be resumed, because decompression has to restart at the
        // first compressed byte, so it is deleted unless it is already complete. A stored partial
        // is kept unless it is longer than the member. Example: a 100 MB stored member with 40 MB
        // present keeps the 40 MB; the same 40 MB of a deflate member is discarded.
        if (member.Method == 8 && existing > 0 && existing != uncompressedSize) {
          if (workspace != null) workspace.DeleteArchiveForRetry(target); else File.Delete(target);
          existing = 0;
        } else if (existing > uncompressedSize) {
          if (workspace != null) workspace.DeleteArchiveForRetry(target); else File.Delete(target);
          existing = 0;
        }
        // A zero-size member is never treated as already present. A stored one is written as an
        // empty file; a deflate one is always requested.
        if (existing == uncompressedSize && uncompressedSize > 0) { UpdateDownloadProgress(completedBefore + uncompressedSize, 0); break; }
        if (member.Method == 0 && uncompressedSize == 0) { using (var output = OpenOwnedDownloadTarget(target, false, workspace)) output.Flush(true); UpdateDownloadProgress(completedBefore, 0); break; }
        if (existing > 0) AddLog("已发现未完成在线下载（已有 " + (existing / 1048576) + " MB），断点续传中");
        // Stored members with at least 16 MB still missing use the parallel chunk path. Example:
        // 100 MB with 40 MB present leaves 60 MB, so it goes parallel; with 90 MB present the 10
        // MB left uses the single stream below.
        if (member.Method == 0 && uncompressedSize - existing >= 16L * 1024 * 1024) {
          DownloadRemoteContainerMemberParallel(index, dataOffset, uncompressedSize, existing, existingIdentity, target, completedBefore, workspace);
          break;
        }
        // Stored bytes map one-to-one onto the container, so the request starts past the bytes
        // already on disk; deflate always starts at the member's first compressed byte. end is
        // inclusive, hence the -1.
        long httpOffset = member.Method == 0 ? dataOffset + existing : dataOffset;
        long end = dataOffset + member.CompSize - 1;
        var request = (HttpWebRequest)WebRequest.Create(index.FinalUrl);
        request.UserAgent = "99MoniqiSetup/1.0"; request.Timeout = 15000; request.ReadWriteTimeout = 30000;
        RemoteContainerIndex.ApplyFastProxyPolicy(request);
        request.AddRange(httpOffset, end);
        // With If-Range the server answers 206 only while the ETag still matches. A changed
        // resource comes back as a full 200 body, which the status check below rejects.
        if (!string.IsNullOrWhiteSpace(index.ETag)) request.Headers["If-Range"] = index.ETag;
        using (var response = (HttpWebResponse)request.GetResponse()) {
          // Any status other than 206 means the container changed under the index, so the partial
          // target is deleted before the throw. The retry loop then starts the member from
          // scratch.
          if (response.StatusCode != HttpStatusCode.PartialContent) {
            if (workspace != null) workspace.DeleteArchiveForRetry(target); else if (File.Exists(target)) File.Delete(target);
            throw new IOException("REMOTE_CONTAINER_ETAG_CHANGED");
          }
          string responseEtag = response.Headers["ETag"] ?? "";
          // A 206 whose ETag differs from the indexed one is treated the same way, covering
          // servers that ignore If-Range.
          if (!string.IsNullOrWhiteSpace(index.ETag) && !string.IsNullOrWhiteSpace(responseEtag) && !string.Equals(index.ETag, responseEtag, StringComparison.Ordinal)) {
            if (workspace != null) workspace.DeleteArchiveForRetry(target); else if (File.Exists(target)) File.Delete(target);
            throw new IOException("REMOTE_CONTAINER_ETAG_CHANGED");
          }
          // For stored members the remaining byte range equals the remaining output. For deflate,
          // the loop counts decompressed output up to uncompressedSize. The DeflateStream leaves
          // the response stream open because the outer using disposes it.
          long toRead = member.Method == 0 ? (end - httpOffset + 1) : uncompressedSize;
          bool append = member.Method == 0 && existing > 0;
          using (var responseStream = response.GetResponseStream())
          using (var decoded = member.Method == 8 ? new DeflateStream(responseStream, CompressionMode.Decompress, true) : responseStream)
          using (var output = OpenOwnedDownloadTarget(target, append, workspace)) {
            // Before appending, the open file must still have the measured length and identity; a
            // file replaced or grown between measuring and opening is not appended to.
            if (append && (output.Length != existing || GenerationFileIdentity.RequireSingleLinkRegularFileHandle(output, Path.GetFileName(target)) != existingIdentity)) throw new IOException("HTTP_RESUME_TARGET_CHANGED");
            byte[] buffer = new byte[128 * 1024]; long read = 0;
            var sw = Stopwatch.StartNew(); long lastUiMs = 0;
            int chunk;
            while (read < toRead && (chunk = decoded.Read(buffer, 0, (int)Math.Min(buffer.Length, toRead - read))) > 0) {
              ThrowIfCanceled();
              output.Write(buffer, 0, chunk); read += chunk;
              // Reports at most every 120 ms and always on the final chunk. Progress includes the
              // bytes that were already on disk, while speed counts only this session, with a 0.05
              // s floor on elapsed time.
              long now = sw.ElapsedMilliseconds; if (now >= lastUiMs || read >= toRead) { lastUiMs = now + 120; double seconds = Math.Max(0.05, now / 1000.0); double speed = read / seconds; UpdateDownloadProgress(completedBefore + existing + read, speed); }
            }
            // A stream that ends early fails the attempt; for stored members the bytes written so
            // far remain as the resume point for the next attempt.
            if (read != toRead) throw new IOException("REMOTE_CONTAINER_STREAM_TRUNCATED");
            output.Flush(true);
          }
        }
        break;
      } catch (OperationCanceledException) {
        throw;
      } catch (Exception ex) {
        // Five attempts in total, with waits of 2, 4, 6 and 8 seconds. Each wait is sliced into
        // 100 ms sleeps so a cancel is noticed within about a tenth of a second.
        if (attempt >= 5) throw;
        int wait = 2 * attempt;
        AddLog("在线下载中断（第 " + attempt + "/" + 5 + " 次）：" + ex.Message + "，" + wait + " 秒后自动续传");
        for (int tick = 0; tick < wait * 10; tick++) { ThrowIfCanceled(); Thread.Sleep(100); }
      }
      attempt++;
    }
  }
  /// <summary>
  /// Splits the missing part of a stored member into 4 MB chunks that up to six worker threads
  /// fetch by range, while the calling thread writes the chunks strictly in order. Chunk n is
  /// parked in slot n % workerCount, and dispatch never runs more than workerCount chunks ahead of
  /// the commit point, so two live chunks never share a slot. Because writes are in order, the file
  /// on disk is always a contiguous prefix that a later attempt can resume from.
  /// </summary>
  private void DownloadRemoteContainerMemberParallel(RemoteContainerIndex idx, long dataOffset, long totalSize, long existing, string existingIdentity, string target, long completedBefore, PreparedPayloadWorkspace workspace) {
    const long chunkBytes = 4L * 1024 * 1024;
    long remaining = totalSize - existing;
    // Ceiling division: 10 MB remaining gives 3 chunks of 4, 4 and 2 MB, and 3 workers.
    int totalChunks = (int)((remaining + chunkBytes - 1) / chunkBytes);
    int workerCount = Math.Min(6, totalChunks);
    var slotBuffers = new byte[workerCount][];
    var slotLengths = new int[workerCount]; var slotChunkIds = new int[workerCount];
    // -1 marks an empty slot; chunk ids start at 0.
    for (int i = 0; i < workerCount; i++) slotChunkIds[i] = -1;
    object sync = new object();
    int nextDispatchChunk = 0, nextCommitChunk = 0;
    long downloadedInSession = 0;
    Exception workerError = null;
    bool etagChanged = false;
    var sw = Stopwatch.StartNew(); long lastUiMs = 0;
    // Opens for append when bytes already exist, then repeats the length and identity guard used
    // by the single-stream path.
    using (var output = OpenOwnedDownloadTarget(target, existing > 0, workspace)) {
      if (existing > 0 && (output.Length != existing || GenerationFileIdentity.RequireSingleLinkRegularFileHandle(output, Path.GetFileName(target)) != existingIdentity))
        throw new IOException("HTTP_RESUME_TARGET_CHANGED");
      var workers = new Thread[workerCount];
      for (int w = 0; w < workerCount; w++) {
        workers[w] = new Thread(delegate () {
          while (true) {
            int logical;
            lock (sync) {
              // Backpressure: a worker sleeps while the dispatch window is full. The 100 ms wait
              // timeout lets it see cancelRequested, which is never pulsed.
              while (workerError == null && !cancelRequested && nextDispatchChunk < totalChunks
                     && nextDispatchChunk - nextCommitChunk >= workerCount)
                Monitor.Wait(sync, 100);
              if (workerError != null || cancelRequested || nextDispatchChunk >= totalChunks) return;
              logical = nextDispatchChunk++;
            }
            // Offsets are relative to the member start and begin after the bytes already present;
            // the last chunk is shortened to what is left.
            long pos = existing + (long)logical * chunkBytes;
            int len = (int)Math.Min(chunkBytes, totalSize - pos);
            long chunkHttpStart = dataOffset + pos;
            long chunkHttpEnd = chunkHttpStart + len - 1;
            // Each chunk is buffered whole in memory, so about workerCount × 4 MB can be held at
            // once.
            byte[] buffer = new byte[len];
            int delivered = 0;
            int reported = 0;
            Exception lastError = null;
            // Up to four attempts per chunk, with 400, 800 and 1200 ms pauses between them.
            // delivered is reset so a retry refills the buffer from its start. reported is not
            // reset, so re-downloaded bytes are not counted twice in progress.
            for (int attempt = 1; attempt <= 4; attempt++) {
              if (cancelRequested) return;
              lock (sync) { if (workerError != null) return; }
              try {
                delivered = 0;
                var request = (HttpWebRequest)WebRequest.Create(idx.FinalUrl);
                request.UserAgent = "99MoniqiSetup/1.0"; request.Timeout = 15000; request.ReadWriteTimeout = 30000;
                RemoteContainerIndex.ApplyFastProxyPolicy(request);
                request.AddRange(chunkHttpStart, chunkHttpEnd);
                if (!string.IsNullOrWhiteSpace(idx.ETag)) request.Headers["If-Range"] = idx.ETag;
                using (var response = (HttpWebResponse)request.GetResponse()) {
                  // A non-206 reply or a different ETag sets etagChanged. That stops further
                  // retries and makes the failure path delete the target so the member restarts
                  // from zero.
                  if (response.StatusCode != HttpStatusCode.PartialContent) { lock (sync) { etagChanged = true; } throw new IOException("REMOTE_CONTAINER_ETAG_CHANGED"); }
                  string responseEtag = response.Headers["ETag"] ?? "";
                  if (!string.IsNullOrWhiteSpace(idx.ETag) && !string.IsNullOrWhiteSpace(responseEtag) && !string.Equals(idx.ETag, responseEtag, StringComparison.Ordinal)) { lock (sync) { etagChanged = true; } throw new IOException("REMOTE_CONTAINER_ETAG_CHANGED"); }
                  using (var stream = response.GetResponseStream()) {
                    while (delivered < len) {
                      if (cancelRequested) return;
                      int count = stream.Read(buffer, delivered, Math.Min(128 * 1024, len - delivered));
                      if (count <= 0) break;
                      delivered += count;
                      if (delivered > reported) { int credited = delivered - reported; reported = delivered;
                        // The session counter is shared by all workers. The CompareExchange on
                        // lastUiMs lets only one worker per 120 ms window publish progress, and
                        // that call happens on the worker thread.
                        long downloadedSoFar = Interlocked.Add(ref downloadedInSession, credited);
                        long now = sw.ElapsedMilliseconds; long old = Interlocked.Read(ref lastUiMs);
                        if (now - old >= 120 && Interlocked.CompareExchange(ref lastUiMs, now, old) == old) { double seconds = Math.Max(0.05, now / 1000.0); UpdateDownloadProgress(completedBefore + existing + downloadedSoFar, downloadedSoFar / seconds); }
                      }
                    }
                  }
                }
                // A short body is retried like any other attempt error.
                if (delivered != len) throw new IOException("REMOTE_CONTAINER_CHUNK_TRUNCATED:" + logical);
                lastError = null;
                break;
              } catch (Exception attemptEx) {
                lastError = attemptEx;
                // A changed container is not retried, since every later range would mismatch as
                // well.
                lock (sync) { if (etagChanged) break; }
                if (attempt >= 4) break;
                Thread.Sleep(400 * attempt);
              }
            }
            lock (sync) {
              // The first worker error is kept. PulseAll wakes the committer, which rethrows it,
              // and the other workers, which then exit.
              if (lastError != null) { if (workerError == null) workerError = lastError; Monitor.PulseAll(sync); return; }
              int slot = logical % workerCount; slotBuffers[slot] = buffer; slotLengths[slot] = len; slotChunkIds[slot] = logical;
              Monitor.PulseAll(sync);
            }
          }
        }); workers[w].IsBackground = true; workers[w].Start();
      }
      try {
        // The committer waits for the exact next chunk id, takes its buffer out of the slot, and
        // writes it outside the lock so workers keep downloading. Advancing nextCommitChunk and
        // pulsing frees one dispatch place.
        while (nextCommitChunk < totalChunks) {
          ThrowIfCanceled();
          byte[] commitBuffer = null; int commitLength = 0;
          lock (sync) {
            while (workerError == null && !cancelRequested) {
              int slot = nextCommitChunk % workerCount;
              if (slotChunkIds[slot] == nextCommitChunk) { commitBuffer = slotBuffers[slot]; commitLength = slotLengths[slot]; slotBuffers[slot] = null; slotChunkIds[slot] = -1; break; }
              Monitor.Wait(sync, 100);
            }
            // A worker failure surfaces on the calling thread, where it is caught by the cleanup
            // below.
            if (workerError != null) throw workerError;
            ThrowIfCanceled();
          }
          output.Write(commitBuffer, 0, commitLength);
          lock (sync) { nextCommitChunk++; Monitor.PulseAll(sync); }
        }
        output.Flush(true);
        long totalDl = Interlocked.Read(ref downloadedInSession);
        UpdateDownloadProgress(completedBefore + totalSize, totalDl / Math.Max(0.05, sw.Elapsed.TotalSeconds));
      } catch {
        lock (sync) { if (workerError == null) workerError = new OperationCanceledException(); Monitor.PulseAll(sync); }
        for (int w = 0; w < workerCount; w++) { try { workers[w].Join(3000); } catch { } }
        if (etagChanged) { try { output.Dispose(); } catch { } if (workspace != null) workspace.DeleteArchiveForRetry(target); else if (File.Exists(target)) File.Delete(target); }
        throw;
      }
      // After success the workers exit on their own because nextDispatchChunk has reached
      // totalChunks.
      for (int w = 0; w < workerCount; w++) { try { workers[w].Join(3000); } catch { } }
    }
  }

  // ===== 下载/校验/解压 =====
  private void DownloadHttpPackage(PackageInfo package, string target, long completedBefore, PreparedPayloadWorkspace workspace = null) {
    // Retries the whole single-request download for up to five attempts. Each attempt resumes from
    // whatever the previous one left on disk, using the same 2, 4, 6, 8 s waits as the container
    // path.
    int attempt = 1;
    while (true) {
      try {
        DownloadHttpPackageOnce(package, target, completedBefore, workspace);
        break;
      } catch (OperationCanceledException) {
        throw;   // 用户取消不属于故障 — 绝不重试
      } catch (Exception ex) {
        if (attempt >= 5) throw;
        int wait = 2 * attempt;
        AddLog("下载中断（第 " + attempt + "/" + 5
               + " 次）：" + ex.Message + "，" + wait + " 秒后自动续传");
        for (int tick = 0; tick < wait * 10; tick++) { ThrowIfCanceled(); Thread.Sleep(100); }
      }
      attempt++;
    }
  }

  /// <summary>
  /// Performs one HTTP GET into target. It resumes with a Range request when a partial file exists,
  /// checks the reply's range and lengths against the file and package.size, and rejects bodies
  /// that are too long or too short.
  /// </summary>
  private void DownloadHttpPackageOnce(PackageInfo package, string target, long completedBefore, PreparedPayloadWorkspace workspace = null) {
    string existingIdentity;
    long existing = GenerationPath.TryGetPlainFileIdentity(target, out existingIdentity) ? new FileInfo(target).Length : 0;
    if (existing > 0) AddLog("已发现未完成下载（已有 " + (existing / 1048576L) + " MB），断点续传中");
    var request = (HttpWebRequest)WebRequest.Create(package.url);
    request.UserAgent = "99MoniqiSetup/0.1";
    request.Timeout = 15000;
    request.ReadWriteTimeout = 30000;
    RemoteContainerIndex.ApplyFastProxyPolicy(request);
    // Asks for everything from the first missing byte to the end of the resource.
    if (existing > 0) request.AddRange(existing);
    using (var response = (HttpWebResponse)request.GetResponse()) {
      if (response.StatusCode != HttpStatusCode.OK
          && response.StatusCode != HttpStatusCode.PartialContent)
        throw new IOException("HTTP_DOWNLOAD_STATUS");
      // A multipart/byteranges body would contain part boundaries and headers rather than raw file
      // bytes, so it is refused.
      if (string.Equals((response.ContentType ?? "").Split(';')[0].Trim(),
          "multipart/byteranges", StringComparison.OrdinalIgnoreCase))
        throw new IOException("HTTP_MULTIPART_BYTERANGES_UNSUPPORTED");
      long responseLength = response.ContentLength;
      long expectedTotal = package.size > 0 ? package.size : -1;
      // Appending happens only when bytes exist and the server actually honored the range; a 200
      // rewrites the file from the start.
      bool append = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
      if (response.StatusCode == HttpStatusCode.PartialContent) {
        // Content-Range must read "bytes start-end/total" (total may be "*"), and start must equal
        // the local length. Example: 1000 bytes present with a total of 5000 gives "bytes
        // 1000-4999/5000" and a range length of 4000. Rejecting long.MaxValue as the end keeps the
        // +1 below from overflowing.
        Match contentRange = Regex.Match(response.Headers[HttpResponseHeader.ContentRange] ?? "",
            @"^bytes ([0-9]+)-([0-9]+)/([0-9]+|\*)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        long rangeStart, rangeEnd;
        if (!contentRange.Success
            || !long.TryParse(contentRange.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out rangeStart)
            || !long.TryParse(contentRange.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out rangeEnd)
            || rangeStart != existing || rangeEnd < rangeStart || rangeEnd == long.MaxValue)
          throw new IOException("HTTP_CONTENT_RANGE_INVALID");
        long rangeTotal;
        // An unknown total falls back to package.size. If that is also unknown it stays -1, which
        // fails the total check below.
        if (contentRange.Groups[3].Value == "*") rangeTotal = expectedTotal;
        else if (!long.TryParse(contentRange.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out rangeTotal))
          throw new IOException("HTTP_CONTENT_RANGE_INVALID");
        long rangeLength = rangeEnd - rangeStart + 1;
        if (rangeTotal <= rangeEnd || (expectedTotal >= 0 && rangeTotal != expectedTotal)) throw new IOException("HTTP_CONTENT_RANGE_TOTAL");
        // When a Content-Length is sent, it must equal the range length; afterwards the range
        // length and total become the limits.
        if (responseLength >= 0 && responseLength != rangeLength) throw new IOException("HTTP_CONTENT_RANGE_LENGTH");
        responseLength = rangeLength;
        expectedTotal = rangeTotal;
      } else {
        // A 200 carries the whole file, so its length must match package.size when both are known.
        // With no Content-Length and no size, expectedTotal stays -1 and only the stream's end
        // limits the body.
        if (expectedTotal >= 0 && responseLength >= 0 && expectedTotal != responseLength)
          throw new IOException("HTTP_PACKAGE_LENGTH");
        if (expectedTotal < 0) expectedTotal = responseLength;
        if (existing > 0) AddLog("服务器不支持续传（HTTP 200），从头下载");
        existing = 0;
      }
      using (var responseStream = response.GetResponseStream())
      using (var output = OpenOwnedDownloadTarget(target, append, workspace)) {
        if (append && (output.Length != existing || GenerationFileIdentity.RequireSingleLinkRegularFileHandle(output, Path.GetFileName(target)) != existingIdentity))
          throw new IOException("HTTP_RESUME_TARGET_CHANGED");
        var buffer = new byte[128 * 1024];
        long written = 0;
        var sw = Stopwatch.StartNew();
        long lastUiMs = 0;
        int count;
        while ((count = responseStream.Read(buffer, 0, buffer.Length)) > 0) {
          ThrowIfCanceled();
          // checked guards the running count against overflow, and the limits are tested before
          // writing, so excess bytes never reach the file.
          long countedWritten = checked(written + count);
          if ((responseLength >= 0 && countedWritten > responseLength) ||
              (expectedTotal >= 0 && countedWritten > expectedTotal - existing))
            throw new IOException("HTTP_RESPONSE_TOO_LONG");
          output.Write(buffer, 0, count);
          written = countedWritten;
          if (sw.ElapsedMilliseconds >= lastUiMs) {
            UpdateDownloadProgress(completedBefore + existing + written, written / Math.Max(0.001, sw.Elapsed.TotalSeconds));
            lastUiMs = sw.ElapsedMilliseconds + 100;
          }
        }
        output.Flush(true);
        // After the flush, the body must match the announced length and the total, and the file
        // length must equal existing plus written; any mismatch fails the attempt.
        if ((responseLength >= 0 && written != responseLength) ||
            (expectedTotal >= 0 && existing + written != expectedTotal) ||
            output.Length != existing + written)
          throw new IOException("HTTP_RESPONSE_INCOMPLETE");
        UpdateDownloadProgress(completedBefore + existing + written, 0);
      }
    }
  }

  /// <summary>
  /// Overload for callers without a plan; the package's own unpackTo then decides the directory.
  /// </summary>
  private void VerifyRuntimeIdentity(PackageInfo package, string installDir) {
    VerifyRuntimeIdentity(package, null, installDir);
  }

  // IInstallerExecutionHost — 必须与 package 所描述的候选树一致。
  public void VerifyRuntimeIdentity(PackageInfo package, GenerationPackagePlan plan, string installDir) {
    // Only runtime packages that carry an identity are checked; anything else returns without a
    // check.
    if (package == null || package.identity == null) return;
    if (!string.Equals(package.kind, "runtime", StringComparison.OrdinalIgnoreCase)) return;
    // The plan's UnpackTo takes precedence over the package's when a plan is given.
    string unpackTo = plan != null ? (plan.UnpackTo ?? "") : (package.unpackTo ?? "");
    string dir = Path.Combine(installDir, unpackTo);
    VerifyRuntimeIdentityAtPath(package, dir);
  }

  private void VerifyRuntimeIdentityAtPath(PackageInfo package, string baseDir) {
    if (package == null || package.identity == null) return;
    if (!string.Equals(package.kind, "runtime", StringComparison.OrdinalIgnoreCase)) return;
    var identity = package.identity;
    // A runtime identity without artifacts is an error rather than a silent pass.
    if (identity.artifacts == null || identity.artifacts.Count == 0)
      throw new InvalidOperationException("运行环境身份清单为空，安装终止（载荷生成侧缺陷）");
    AddLog("正在核验运行环境身份（" + (identity.version ?? "?") + "，" + identity.artifacts.Count + " 个关键文件）...");
    foreach (var kv in identity.artifacts) {
      // Manifest keys may use forward slashes. Each file must exist, and its SHA-256 must equal
      // the declared value, compared case-insensitively after trimming.
      string rel = (kv.Key ?? "").Replace('/', '\\');
      string full = Path.Combine(baseDir, rel);
      if (!File.Exists(full))
        throw new InvalidOperationException("运行环境身份核验失败：缺少 " + rel);
      string actual = ComputeSha256(full, ObserveInterruption, "runtime-identity-hash");
      if (!actual.Equals((kv.Value ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
        throw new InvalidOperationException("运行环境身份核验失败：" + rel + " 与构建声明不符，安装终止。请重新下载安装包。");
    }
    AddLog("运行环境身份核验通过");
  }

  private void VerifyPackage(PackageInfo package, string path) {
    AddLog("正在校验" + SafeName(package) + "...");
    // A package without a configured hash is accepted with a log line. A mismatch deletes the
    // file, ignoring any delete error, before failing.
    if (string.IsNullOrWhiteSpace(package.sha256)) {
      AddLog("未配置 SHA256，跳过校验：" + SafeName(package));
      return;
    }
    string actual = ComputeSha256(path);
    if (!actual.Equals(package.sha256.Trim(), StringComparison.OrdinalIgnoreCase)) {
      try { File.Delete(path); } catch { }
      throw new InvalidOperationException(SafeName(package) + "校验失败，已删除损坏文件");
    }
    AddLog("SHA256 校验通过：" + SafeName(package));
  }

  /// <summary>
  /// Extracts a zip archive into a fresh staging directory under the transaction's extraction root,
  /// so that several packages can be prepared in parallel. The archive is borrowed from the
  /// transaction together with the expected hash. DLL evidence and the runtime identity are checked
  /// on the staged tree, and the tree is pre-scanned. On success the archive lease and staging
  /// directory belong to the returned result. On failure the finally block disposes the lease and
  /// deletes the staging tree.
  /// </summary>
  public PreExtractedPackageResult PreExtractPackageForParallelCommit(PackageInfo package,
      GenerationPackagePlan plan, string archivePath, GenerationInstallTransaction transaction) {
    var perf = InstallerPerformanceDiagnostics.Snapshot();
    long perfBytes = 0;
    if (perf != null && !string.IsNullOrEmpty(archivePath) && File.Exists(archivePath)) {
      try { perfBytes = new FileInfo(archivePath).Length; } catch { perfBytes = 0; }
    }
    long perfStarted = perf != null ? InstallerPerformanceDiagnostics.Start(perf) : 0L;
    string stagingPath = null;
    GenerationInstallTransaction.PreExtractedArchiveLease archive = null;
    try {
      string extractFormat = package.extract == null ? "" : package.extract.Trim().ToLowerInvariant();
      // The tar formats are refused by name, and any format other than zip is invalid.
      if (extractFormat == "tar.gz" || extractFormat == "tgz" || extractFormat == "tar") {
        throw new InvalidDataException("GENERATION_PACKAGE_EXTRACT_FORBIDDEN:" + extractFormat);
      }
      if (extractFormat != "zip") {
        throw new InvalidDataException("GENERATION_PACKAGE_EXTRACT_INVALID:" + SafeId(package));
      }
      string extractionRoot = transaction.ExtractionRoot;
      string packageId = GenerationPackageSet.RequireCanonicalId(plan.Id);
      stagingPath = GenerationPath.RequireAbsentPath(extractionRoot, packageId);
      string expectedSha256 = (package.sha256 ?? "").Trim();
      // A 64-digit hexadecimal SHA-256 is mandatory here, unlike VerifyPackage, which skips a
      // missing hash.
      if (!Regex.IsMatch(expectedSha256, @"^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant)) {
        throw new InvalidDataException("GENERATION_PACKAGE_ARCHIVE_SHA_REQUIRED:" + packageId);
      }
      // Interruption checks from concurrent extractions run one at a time under
      // parallelInterruptionLock.
      Action<string> extractionInterruption = delegate(string phase) {
        lock (parallelInterruptionLock) ObserveInterruption(phase);
      };
      archive = transaction.BorrowTransferredArchiveForPreExtract(plan, archivePath, expectedSha256);
      List<ExtractedDllEvidence> evidence = ExtractVerifiedArchiveLeaseToStage(archive.Stream, archive.Identity, stagingPath,
          extractionInterruption, null, null,
          delegate(bool useInstalled) { AddLog("正在并行解压 zip 到事务候选区：" + SafeName(package)); },
          null);
      GenerationPath.RequirePlainDirectory(stagingPath);
      VerifyExtractedDlls(stagingPath, evidence);
      VerifyRuntimeIdentityAtPath(package, stagingPath);
      GenerationInstallTransaction.PreScannedPackageTree preScanned = transaction.PreScanExtractedPackageTree(stagingPath);
      var result = new PreExtractedPackageResult(package, plan, stagingPath, archive, preScanned);
      // Nulling these hands ownership to the result, so the finally block neither disposes the
      // lease nor deletes the staging tree.
      archive = null;
      stagingPath = null;
      return result;
    }
    finally {
      if (archive != null) archive.Dispose();
      if (!string.IsNullOrEmpty(stagingPath) && Directory.Exists(stagingPath)) {
        try { Directory.Delete(stagingPath, true); } catch { }
      }
      // Timing is recorded in the finally block, so failed extractions are measured too.
      if (perf != null) {
        InstallerPerformanceDiagnostics.Record(perf, "candidate-materialization", "measurement-window", perfStarted, perfBytes);
      }
    }
  }

  /// <summary>
  /// Moves a staged tree into the candidate directory at the plan's UnpackTo. The archive lease is
  /// committed first. Under candidateMoveLock the parent directories are created and the
  /// destination must not exist. The move then runs with transient retries, and its delegate
  /// re-checks the staging directory, the parent and the destination's absence. The lock keeps two
  /// packages from claiming the same destination between the check and the move.
  /// </summary>
  public void CommitPreExtractedPackageToCandidate(PreExtractedPackageResult staged, GenerationInstallTransaction transaction) {
    if (staged == null) throw new ArgumentNullException("staged");
    PackageInfo package = staged.Package;
    GenerationPackagePlan plan = staged.Plan;
    string staging = staged.StagingPath;
    transaction.CommitPreExtractedPackageArchive(staged.ArchiveLease);
    string relativeDestination = GenerationPath.Relative(plan.UnpackTo);
    string candidateRoot = transaction.CandidateDirectory;
    string destination = GenerationPath.UnderRoot(candidateRoot, relativeDestination);
    string destinationParent;
    lock (candidateMoveLock) {
      destinationParent = EnsureZipDirectoryChain(candidateRoot, Path.GetDirectoryName(relativeDestination));
      if (FindMappedFileSystemEntry(destinationParent, Path.GetFileName(relativeDestination)) != null) {
        throw new InvalidDataException("GENERATION_PACKAGE_DESTINATION_CONFLICT:" + relativeDestination);
      }
      GenerationPath.MoveDirectoryWithTransientRetry(staging, destination,
          delegate {
            GenerationPath.RequirePlainDirectory(staging);
            GenerationPath.RequirePlainDirectory(destinationParent);
            GenerationPath.RequireAbsentPath(destinationParent, Path.GetFileName(relativeDestination));
          },
          delegate(string message) { AddLog(message); });
    }
    // Committed records that the staging tree has been consumed; the destination is then checked
    // as a plain directory and its pre-scanned tree is recorded.
    staged.Committed = true;
    GenerationPath.RequirePlainDirectory(destination);
    AddLog(SafeName(package) + "已落位到未发布 candidate：" + relativeDestination);
    transaction.RecordPreScannedPackageTree(plan, destination, staged.PreScannedTree);
  }

  /// <summary>
  /// Without a diagnostics snapshot, extraction runs untimed. Otherwise the archive size, or 0 if
  /// it cannot be read, and the elapsed time are recorded even when extraction throws.
  /// </summary>
  public string ExtractPackageToCandidate(PackageInfo package, GenerationPackagePlan plan, string archivePath, GenerationInstallTransaction transaction) {
    var perf = InstallerPerformanceDiagnostics.Snapshot();
    if (perf == null) return ExtractPackageToCandidateCore(package, plan, archivePath, transaction);
    long bytes = 0;
    try {
      if (!string.IsNullOrEmpty(archivePath) && File.Exists(archivePath)) bytes = new FileInfo(archivePath).Length;
    } catch { bytes = 0; }
    long started = InstallerPerformanceDiagnostics.Start(perf);
    try {
      return ExtractPackageToCandidateCore(package, plan, archivePath, transaction);
    } finally {
      InstallerPerformanceDiagnostics.Record(perf, "candidate-materialization", "measurement-window", started, bytes);
    }
  }
}
