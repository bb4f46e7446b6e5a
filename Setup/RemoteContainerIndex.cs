/*
 * Reads metadata from a remote ZIP-format package over HTTP range requests instead of downloading
 * it. FetchIndex first fetches one byte to learn the total size, the URL after redirects and the
 * ETag. It then reads the tail to locate the end-of-central-directory record (and the ZIP64 record
 * when needed) and parses the central directory into Entries. Later member reads reuse the
 * FinalUrl, ETag, proxy mode and cache choice captured on the index, and record each member's data
 * offset once its local header has been read. LoadManifestAndLegal runs this whole sequence under
 * a retry schedule and repacks three members into a temporary ZIP for LegalBundle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Reads a remote .99sim container (a ZIP archive) through HTTP Range requests. Only the EOCD,
/// the central directory and requested small members are downloaded, never the whole package.
/// </summary>
internal sealed class RemoteContainerIndex {
    /// <summary>
    /// The trimmed URL exactly as the caller passed it. All later requests go to FinalUrl instead.
    /// </summary>
    public string SourceUrl;
    /// <summary>
    /// URL reported by the first response after redirects. It was checked against the same scheme
    /// and host rules before any further request is made.
    /// </summary>
    public string FinalUrl;
    /// <summary>
    /// ETag from the one-byte probe. Later range requests send it as If-Range; it may be empty, and
    /// then no If-Range header is sent.
    /// </summary>
    public string ETag;
    /// <summary>
    /// Total length parsed from the probe's Content-Range header. It is used to clamp member range
    /// ends to the last byte.
    /// </summary>
    public long FileSize;
    // mode 0 = default (direct when no explicit Windows proxy is configured), 1 = direct, 2 = system web proxy
    private int activeProxyMode;   // captured by FetchIndex; reused by subsequent range fetches
    /// <summary>
    /// When true, the range requests made by this index send no-cache headers and omit If-Range.
    /// </summary>
    private bool activeBypassCache;

    /// <summary>
    /// HTTPS is accepted for any host. Plain HTTP is accepted only when allowLoopbackHttp is set
    /// and the lowercased host equals one of the listed loopback names. Empty, whitespace or
    /// relative input returns false.
    /// </summary>
    public static bool IsAllowedRemoteContainerUrl(string rawUrl, bool allowLoopbackHttp) {
        if (String.IsNullOrWhiteSpace(rawUrl)) return false;
        Uri u;
        if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out u)) return false;
        if (String.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return true;
        if (allowLoopbackHttp && String.Equals(u.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)) {
            string h = (u.Host ?? "").ToLowerInvariant();
            if (h == "127.0.0.1" || h == "localhost" || h == "::1")
                return true;
        }
        return false;
    }

    // True when the current user's Internet Settings have ProxyEnable == 0 and no AutoConfigURL.
    private static bool DetectNoExplicitWindowsProxy() {
        try {
            using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", false)) {
                if (k == null) return false;
                object proxyEnable = k.GetValue("ProxyEnable");
                // A missing or non-integer ProxyEnable value counts as 0. A missing key or any
                // registry exception yields false, so mode 0 then keeps the default proxy.
                int proxyEnableValue = (proxyEnable is int) ? (int)proxyEnable : 0;
                string pacUrl = k.GetValue("AutoConfigURL") as string;
                if (proxyEnableValue == 0 && String.IsNullOrWhiteSpace(pacUrl))
                    return true;
            }
        } catch {}
        return false;
    }
    // true -> proxy mode 0 goes direct
    private static readonly bool sBypassWpadProxy = DetectNoExplicitWindowsProxy();

    /// <summary>
    /// Mode 0 decides from sBypassWpadProxy, which is read from the registry once when the type is
    /// initialized. Registry changes made after that are not seen.
    /// </summary>
    public static void ApplyFastProxyPolicy(HttpWebRequest req) {
        ApplyProxyMode(req, 0);
    }
    /// <summary>
    /// Mode 1 always goes direct, and mode 0 goes direct only when no explicit Windows proxy was
    /// detected. Mode 2 uses the system proxy, and every other value leaves the request's proxy as
    /// it was. A null request is ignored.
    /// </summary>
    public static void ApplyProxyMode(HttpWebRequest req, int proxyMode) {
        if (req == null) return;
        req.KeepAlive = true;
        if (proxyMode == 1 || (proxyMode == 0 && sBypassWpadProxy)) {
            req.Proxy = null;
        } else if (proxyMode == 2) {
            req.Proxy = WebRequest.GetSystemWebProxy();
        }
        // Any other case keeps WebRequest.DefaultWebProxy.
    }

    /// <summary>Range GET with ETag/If-Range pinning. Returns raw bytes.</summary>
    private static byte[] FetchRangeBytes(string url, long start, long end, string expectedEtag,
                                          out string finalUrl, out string responseEtag, out long totalLength,
                                          int proxyMode = 0, bool bypassCache = false) {
        // Both start and end are inclusive byte positions, so (0, 0) asks for exactly one byte.
        // Any status other than 206 is an error, which makes a server that ignores Range fail fast
        // instead of streaming the whole package.
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "GET";
        req.UserAgent = "99MoniqiSetup/1.0";
        req.Timeout = 15000;
        req.ReadWriteTimeout = 30000;
        req.AllowAutoRedirect = true;
        ApplyProxyMode(req, proxyMode);
        req.AddRange(start, end);
        if (bypassCache) {
            req.Headers["Cache-Control"] = "no-cache";
            req.Headers["Pragma"] = "no-cache";
        }
        // If the ETag no longer matches, a server honouring If-Range answers 200 with the full
        // body. That surfaces as RANGE_UNSUPPORTED:200 below.
        if (!bypassCache && !String.IsNullOrWhiteSpace(expectedEtag)) {
            // If-Range: the range is only served if the object is unchanged
            req.Headers["If-Range"] = expectedEtag;
        }
        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
            finalUrl = (resp.ResponseUri != null) ? resp.ResponseUri.AbsoluteUri : url;
            responseEtag = resp.Headers["ETag"] ?? "";
            totalLength = -1;
            if (resp.StatusCode != HttpStatusCode.PartialContent)
                throw new IOException("REMOTE_CONTAINER_RANGE_UNSUPPORTED:" + ((int)resp.StatusCode).ToString(CultureInfo.InvariantCulture));
            string contentRange = resp.Headers["Content-Range"] ?? "";
            Match m = Regex.Match(contentRange, @"^bytes\s+(\d+)-(\d+)/(\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!m.Success)
                throw new IOException("REMOTE_CONTAINER_CONTENT_RANGE_INVALID");
            long rangeStart = Int64.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            long rangeEnd = Int64.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            totalLength = Int64.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            // The server must start exactly where asked. The end is only checked to be no smaller
            // than the start, so a shorter slice than requested is accepted and left to the
            // callers' length checks.
            if (rangeStart != start || rangeEnd < rangeStart)
                throw new IOException("REMOTE_CONTAINER_CONTENT_RANGE_MISMATCH");
            using (Stream responseStream = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream()) {
                byte[] buf = new byte[65536];
                int r;
                while ((r = responseStream.Read(buf, 0, buf.Length)) > 0) {
                    ms.Write(buf, 0, r);
                    // Checked after each write, so no array larger than 4 MiB is ever returned.
                    if (ms.Length > 4 * 1024 * 1024) // metadata slices only
                        throw new InvalidDataException("REMOTE_CONTAINER_META_TOO_LARGE");
                }
                return ms.ToArray();
            }
        }
    }

    /// <summary>Builds the container index. Bytes are fetched only for EOCD/CD,
    /// never for the whole .99sim.</summary>
    public static RemoteContainerIndex FetchIndex(string rawUrl, bool allowLoopbackHttp, int proxyMode = 0, bool bypassCache = false) {
        if (!IsAllowedRemoteContainerUrl(rawUrl, allowLoopbackHttp))
            throw new InvalidDataException("REMOTE_CONTAINER_URL_INVALID");
        string finalUrl; string etag; long total;
        // One-byte probe whose only purpose is its headers: the total size, the final URL and the
        // ETag. No If-Range is sent because no ETag is known yet.
        FetchRangeBytes(rawUrl.Trim(), 0, 0, null, out finalUrl, out etag, out total, proxyMode, bypassCache);
        // 22 bytes is the size of an end-of-central-directory record with an empty comment, so
        // anything shorter cannot be a ZIP.
        if (total < 22) throw new InvalidDataException("REMOTE_CONTAINER_TOO_SMALL");
        if (!IsAllowedRemoteContainerUrl(finalUrl, allowLoopbackHttp))
            throw new InvalidDataException("REMOTE_CONTAINER_REDIRECT_UNSAFE");
        // The record plus a comment of up to 64 KiB must lie in the tail. For a total of 1,000,000
        // that gives tailLen 65,558 and tailStart 934,442; a 1,000-byte file is fetched whole from
        // offset 0.
        long tailLen = Math.Min(total, 22 + 65536);
        long tailStart = total - tailLen;
        string probeFinal; string probeEtag; long probeTotal;
        byte[] tail = FetchRangeBytes(finalUrl, tailStart, total - 1, etag, out probeFinal, out probeEtag, out probeTotal, proxyMode, bypassCache);
        // A different total length from the same URL is treated as the object having changed
        // between requests.
        if (probeTotal != total) throw new IOException("REMOTE_CONTAINER_ETAG_CHANGED");
        int eocd = FindEocd(tail);
        if (eocd < 0) throw new InvalidDataException("REMOTE_CONTAINER_EOCD_MISSING");
        // Fields at EOCD offsets 10, 12 and 16 hold the total entry count, the directory size and
        // the directory offset.
        long cdEntries = BitConverter.ToUInt16(tail, eocd + 10);
        long cdSize = BitConverter.ToUInt32(tail, eocd + 12);
        long cdOffset = BitConverter.ToUInt32(tail, eocd + 16);
        // All-ones values in any of these fields mean the real values live in the ZIP64 record.
        if (cdEntries == 0xffff || cdSize == 0xffffffffL || cdOffset == 0xffffffffL) {
            // ZIP64 EOCD locator sits immediately before EOCD
            int locator = eocd - 20;
            if (locator < 0 || BitConverter.ToUInt32(tail, locator) != 0x07064b50)
                throw new InvalidDataException("REMOTE_CONTAINER_ZIP64_LOCATOR_MISSING");
            // The locator stores the absolute offset of the ZIP64 end record 8 bytes after its
            // signature.
            long eocd64Offset = BitConverter.ToInt64(tail, locator + 8);
            byte[] eocd64;
            // When the 56-byte ZIP64 record already lies inside the fetched tail, it is copied out
            // instead of requested again.
            if (eocd64Offset >= tailStart && eocd64Offset - tailStart + 56 <= tail.Length) {
                eocd64 = new byte[56];
                Buffer.BlockCopy(tail, (int)(eocd64Offset - tailStart), eocd64, 0, 56);
            } else {
                eocd64 = FetchRangeBytes(finalUrl, eocd64Offset, eocd64Offset + 55, etag, out probeFinal, out probeEtag, out probeTotal, proxyMode, bypassCache);
            }
            if (eocd64.Length < 56 || BitConverter.ToUInt32(eocd64, 0) != 0x06064b50)
                throw new InvalidDataException("REMOTE_CONTAINER_ZIP64_EOCD_INVALID");
            // The ZIP64 record holds the entry count, the directory size and the directory offset
            // at offsets 32, 40 and 48.
            cdEntries = BitConverter.ToInt64(eocd64, 32);
            cdSize = BitConverter.ToInt64(eocd64, 40);
            cdOffset = BitConverter.ToInt64(eocd64, 48);
        }
        // The directory must be non-empty, at most 2 MiB, and lie wholly inside the file before
        // any of it is read.
        if (cdSize <= 0 || cdSize > 2 * 1024 * 1024 || cdOffset < 0 || cdOffset + cdSize > total)
            throw new InvalidDataException("REMOTE_CONTAINER_CD_INVALID");
        byte[] cd;
        // Small archives usually have the whole directory inside the tail already, which saves a
        // request.
        if (cdOffset >= tailStart && cdOffset - tailStart + cdSize <= tail.Length) {
            cd = new byte[(int)cdSize];
            Buffer.BlockCopy(tail, (int)(cdOffset - tailStart), cd, 0, (int)cdSize);
        } else {
            cd = FetchRangeBytes(finalUrl, cdOffset, cdOffset + cdSize - 1, etag, out probeFinal, out probeEtag, out probeTotal, proxyMode, bypassCache);
        }
        RemoteContainerIndex idx = new RemoteContainerIndex();
        idx.SourceUrl = rawUrl.Trim();
        idx.FinalUrl = finalUrl;
        idx.ETag = etag;
        idx.FileSize = total;
        // The proxy mode and cache choice are stored so that member fetches use the same network
        // path that succeeded for the index.
        idx.activeProxyMode = proxyMode;
        idx.activeBypassCache = bypassCache;
        int p = 0;
        // Stops at the declared entry count or when fewer than 46 bytes (one fixed directory
        // header) remain. A short directory therefore yields fewer entries rather than an error.
        for (long i = 0; i < cdEntries && p + 46 <= cd.Length; i++) {
            if (BitConverter.ToUInt32(cd, p) != 0x02014b50) throw new InvalidDataException("REMOTE_CONTAINER_CD_CORRUPT");
            // Central directory header fields: method at 10, compressed size at 20, uncompressed
            // size at 24, name, extra and comment lengths at 28, 30 and 32, and local header
            // offset at 42.
            ushort method = BitConverter.ToUInt16(cd, p + 10);
            long compSize = BitConverter.ToUInt32(cd, p + 20);
            long uncompSize = BitConverter.ToUInt32(cd, p + 24);
            int nameLen = BitConverter.ToUInt16(cd, p + 28);
            int extraLen = BitConverter.ToUInt16(cd, p + 30);
            int commentLen = BitConverter.ToUInt16(cd, p + 32);
            long localOff = BitConverter.ToUInt32(cd, p + 42);
            // Backslashes become forward slashes, so names like "legal\x.txt" are found under
            // "legal/x.txt".
            string name = Encoding.UTF8.GetString(cd, p + 46, nameLen).Replace('\\', '/');
            // In the ZIP64 extra field (id 1), 8-byte values appear only for fields that held the
            // all-ones marker, in the order uncompressed size, compressed size, local offset.
            // Hence each value is read only if its marker was set.
            if (uncompSize == 0xffffffffL || compSize == 0xffffffffL || localOff == 0xffffffffL) {
                int ext = p + 46 + nameLen;
                int extEnd = ext + extraLen;
                while (ext + 4 <= extEnd) {
                    ushort id = BitConverter.ToUInt16(cd, ext);
                    ushort datLen = BitConverter.ToUInt16(cd, ext + 2);
                    if (id == 0x0001) {
                        int q = ext + 4;
                        if (uncompSize == 0xffffffffL && q + 8 <= extEnd) { uncompSize = BitConverter.ToInt64(cd, q); q += 8; }
                        if (compSize == 0xffffffffL && q + 8 <= extEnd) { compSize = BitConverter.ToInt64(cd, q); q += 8; }
                        if (localOff == 0xffffffffL && q + 8 <= extEnd) { localOff = BitConverter.ToInt64(cd, q); q += 8; }
                        break;
                    }
                    // Skips a non-ZIP64 extra block, which is made of a 4-byte id/length prefix
                    // plus its data.
                    ext += 4 + datLen;
                }
            }
            RemoteContainerMember m = new RemoteContainerMember();
            m.Name = name;
            m.Method = method;
            m.CompSize = compSize;
            m.UncompSize = uncompSize;
            m.LocalHeaderOffset = localOff;
            // Keys compare case-insensitively, so a later entry with the same name, ignoring case,
            // replaces the earlier one.
            idx.Entries[name] = m;
            // Advances past the fixed 46 bytes plus the variable name, extra and comment fields to
            // the next header.
            p += 46 + nameLen + extraLen + commentLen;
        }
        return idx;
    }

    // Scans backwards from the last position where 22 bytes still fit, so the signature
    // closest to the end of the file wins. -1 when there is none.
    internal static int FindEocd(byte[] tail) {
        // A tail shorter than 22 bytes makes the start index negative, so the loop never runs and
        // -1 is returned.
        for (int i = tail.Length - 22; i >= 0; i--) {
            if (BitConverter.ToUInt32(tail, i) == 0x06054b50) return i;
        }
        return -1;
    }

    public long ResolveMemberDataOffset(RemoteContainerMember member) {
        // A non-negative DataOffset is treated as already resolved and returned with no request.
        if (member.DataOffset >= 0) return member.DataOffset;
        string finalUrl; string etag; long total;
        // Requests exactly the 30-byte fixed local header (the end is inclusive, hence +29).
        byte[] localHeader = FetchRangeBytes(FinalUrl, member.LocalHeaderOffset, member.LocalHeaderOffset + 29, ETag,
            out finalUrl, out etag, out total, activeProxyMode, activeBypassCache);
        if (localHeader.Length < 30 || BitConverter.ToUInt32(localHeader, 0) != 0x04034b50)
            throw new InvalidDataException("REMOTE_CONTAINER_LOCAL_HEADER_INVALID:" + member.Name);
        // The local header's name and extra lengths at offsets 26 and 28 can differ from the
        // central directory's, so the data offset must come from here. For a header at 5000 with
        // an 11-byte name and no extra data, the data starts at 5041.
        int nameLength = BitConverter.ToUInt16(localHeader, 26);
        int extraLength = BitConverter.ToUInt16(localHeader, 28);
        member.DataOffset = member.LocalHeaderOffset + 30 + nameLength + extraLength;
        return member.DataOffset;
    }

    // Decodes a stored (0) or deflated (8) member from a slice of the buffer.
    private static byte[] DecodeMemberPayload(RemoteContainerMember member, byte[] buffer, int offset, int count) {
        // Rejects slices that fall outside the buffer before any copy or inflate.
        if (offset < 0 || count < 0 || offset + count > buffer.Length)
            throw new InvalidDataException("REMOTE_CONTAINER_MEMBER_SLICE_INVALID:" + member.Name);
        if (member.Method == 0) {
            // A stored member covering the whole buffer is returned as the same array, without a
            // copy.
            if (offset == 0 && count == buffer.Length) return buffer;
            byte[] raw = new byte[count];
            Buffer.BlockCopy(buffer, offset, raw, 0, count);
            return raw;
        }
        if (member.Method == 8) {
            // The declared uncompressed size caps the inflated output and must itself be no more
            // than 4 MiB.
            long limit = member.UncompSize;
            if (limit < 0 || limit > 4 * 1024 * 1024) // metadata members only
                throw new InvalidDataException("REMOTE_CONTAINER_SMALL_MEMBER_TOO_LARGE:" + member.Name);
            using (MemoryStream comp = new MemoryStream(buffer, offset, count, false))
            using (DeflateStream df = new DeflateStream(comp, CompressionMode.Decompress))
            using (MemoryStream outMs = new MemoryStream()) {
                byte[] buf = new byte[65536];
                int r;
                while ((r = df.Read(buf, 0, buf.Length)) > 0) {
                    // Output longer than the declared size is rejected as soon as it would pass
                    // the limit. Output shorter than declared is returned as is.
                    if (outMs.Length + r > limit)
                        throw new InvalidDataException("REMOTE_CONTAINER_MEMBER_SIZE_MISMATCH:" + member.Name);
                    outMs.Write(buf, 0, r);
                }
                return outMs.ToArray();
            }
        }
        throw new InvalidDataException("REMOTE_CONTAINER_UNSUPPORTED_METHOD:" + member.Method.ToString(CultureInfo.InvariantCulture));
    }

    // One Range GET fetches the local header together with the member data; a second request
    // is only needed when the header is longer than the slack allowed for it.
    public byte[] FetchSmallMemberBytes(string entryName) {
        RemoteContainerMember m;
        if (!Entries.TryGetValue(entryName, out m))
            throw new InvalidDataException("REMOTE_CONTAINER_MEMBER_MISSING:" + entryName);
        // Only members with a compressed size from 1 byte to 2 MiB are fetched this way. Empty
        // members are rejected here too.
        if (m.CompSize <= 0 || m.CompSize > 2 * 1024 * 1024)
            throw new InvalidDataException("REMOTE_CONTAINER_SMALL_MEMBER_TOO_LARGE:" + entryName);
        // The slack covers the 30-byte fixed header, the name and up to 128 bytes of extra field.
        // For "latest.json" (11 bytes) at offset 5000 with CompSize 1000, that is 169 bytes of
        // slack and rangeEnd = 5000 + 169 + 1000 - 1 = 6168.
        int headerSlack = 30 + Encoding.UTF8.GetByteCount(m.Name) + 128;
        long headerStart = m.LocalHeaderOffset;
        // Clamped to the last byte of the file, for a member near the end whose slack would run
        // past it.
        long rangeEnd = Math.Min(FileSize - 1, headerStart + headerSlack + m.CompSize - 1);
        string finalUrl; string etag; long total;
        byte[] combined = FetchRangeBytes(FinalUrl, headerStart, rangeEnd, ETag, out finalUrl, out etag, out total, activeProxyMode, activeBypassCache);
        if (combined.Length < 30 || BitConverter.ToUInt32(combined, 0) != 0x04034b50)
            throw new InvalidDataException("REMOTE_CONTAINER_LOCAL_HEADER_INVALID:" + m.Name);
        int nameLength = BitConverter.ToUInt16(combined, 26);
        int extraLength = BitConverter.ToUInt16(combined, 28);
        int dataOff = 30 + nameLength + extraLength;
        // Records the resolved offset, so a later ResolveMemberDataOffset call for this member
        // needs no request.
        m.DataOffset = headerStart + dataOff;
        // Decodes straight from the combined response when the actual header left room for the
        // whole payload.
        if (dataOff + m.CompSize <= combined.Length)
            return DecodeMemberPayload(m, combined, dataOff, (int)m.CompSize);
        // The header was longer than the slack allowed, so the payload is fetched separately from
        // its exact offset.
        byte[] raw = FetchRangeBytes(FinalUrl, m.DataOffset, m.DataOffset + m.CompSize - 1, ETag,
            out finalUrl, out etag, out total, activeProxyMode, activeBypassCache);
        return DecodeMemberPayload(m, raw, 0, raw.Length);
    }

    /// <summary>
    /// Results line up by index with entryNames. Each name must exist in Entries and pass the same
    /// size limit as single fetches.
    /// </summary>
    public byte[][] FetchSmallMembersBatch(string[] entryNames) {
        byte[][] results = new byte[entryNames.Length][];

        // 1) When all requested members lie in one compact span (<= 512KB), fetch it with
        //    a single ranged read.
        RemoteContainerMember[] members = new RemoteContainerMember[entryNames.Length];
        // The span runs from the lowest local header offset to the highest slack-padded member end
        // among the requested members.
        long spanStart = Int64.MaxValue, spanEnd = -1;
        for (int i = 0; i < entryNames.Length; i++) {
            RemoteContainerMember m;
            if (!Entries.TryGetValue(entryNames[i], out m))
                throw new InvalidDataException("REMOTE_CONTAINER_MEMBER_MISSING:" + entryNames[i]);
            if (m.CompSize <= 0 || m.CompSize > 2 * 1024 * 1024)
                throw new InvalidDataException("REMOTE_CONTAINER_SMALL_MEMBER_TOO_LARGE:" + entryNames[i]);
            members[i] = m;
            int headerSlack = 30 + Encoding.UTF8.GetByteCount(m.Name) + 128;
            if (m.LocalHeaderOffset < spanStart) spanStart = m.LocalHeaderOffset;
            long memberEnd = Math.Min(FileSize - 1, m.LocalHeaderOffset + headerSlack + m.CompSize - 1);
            if (memberEnd > spanEnd) spanEnd = memberEnd;
        }
        // For example, members whose headers sit at 1,000 and 200,000 with small payloads form a
        // span of roughly 200 KB, which is fetched in one request.
        if (spanStart >= 0 && spanEnd >= spanStart && spanEnd - spanStart + 1 <= 512 * 1024) {
            string finalUrl; string etag; long total;
            byte[] combined = FetchRangeBytes(FinalUrl, spanStart, spanEnd, ETag,
                out finalUrl, out etag, out total, activeProxyMode, activeBypassCache);
            bool coalesceOk = true;
            for (int i = 0; i < members.Length; i++) {
                RemoteContainerMember m = members[i];
                // Offsets here are relative to the start of the span buffer. dataOffAbs is
                // relative to the span too, despite its name, while DataOffset is absolute in the
                // file.
                long off = m.LocalHeaderOffset - spanStart;
                // A missing signature or a truncated slice abandons the coalesced read. Any
                // results decoded so far are then overwritten by the per-member path.
                if (off < 0 || off + 30 > combined.Length || BitConverter.ToUInt32(combined, (int)off) != 0x04034b50) { coalesceOk = false; break; }
                int nameLength = BitConverter.ToUInt16(combined, (int)off + 26);
                int extraLength = BitConverter.ToUInt16(combined, (int)off + 28);
                long dataOffAbs = off + 30 + nameLength + extraLength;
                m.DataOffset = m.LocalHeaderOffset + 30 + nameLength + extraLength;
                if (dataOffAbs + m.CompSize > combined.Length) { coalesceOk = false; break; }
                results[i] = DecodeMemberPayload(m, combined, (int)dataOffAbs, (int)m.CompSize);
            }
            if (coalesceOk) return results;
        }

        // 2) Otherwise fetch each member concurrently.
        Exception firstErr = null;
        // A countdown of unfinished workers. The worker that brings it to zero signals the event.
        int pending = entryNames.Length;
        using (System.Threading.ManualResetEvent done = new System.Threading.ManualResetEvent(false)) {
            for (int k = 0; k < entryNames.Length; k++) {
                // Each closure gets its own copy of the loop index, so it writes its own result
                // slot.
                int idx = k;
                System.Threading.ThreadPool.QueueUserWorkItem(delegate(object state) {
                    try {
                        results[idx] = FetchSmallMemberBytes(entryNames[idx]);
                    } catch (Exception ex) {
                        // Only the first failure is kept; later ones are dropped.
                        System.Threading.Interlocked.CompareExchange(ref firstErr, ex, null);
                    } finally {
                        if (System.Threading.Interlocked.Decrement(ref pending) == 0)
                            done.Set();
                    }
                });
            }
            done.WaitOne();
        }
        // Every worker has finished by this point. The first captured failure is rethrown, and the
        // partial results are discarded.
        if (firstErr != null) throw firstErr;
        return results;
    }

    /// <summary>
    /// Looked up case-insensitively by the slash-normalized member name.
    /// </summary>
    public Dictionary<string, RemoteContainerMember> Entries = new Dictionary<string, RemoteContainerMember>(StringComparer.OrdinalIgnoreCase);

    // Loads latest.json and the two legal texts from the remote container, trying up to three
    // proxy/cache combinations with short delays in between.
    public static RemoteContainerIndex LoadManifestAndLegal(string rawUrl, bool allowLoopbackHttp, out string inlineManifest, out LegalBundle bundle, out string error) {
        inlineManifest = ""; bundle = null; error = "";
        // When no explicit proxy exists, mode 0 already goes direct, so the retries try the system
        // proxy before forcing direct. Otherwise direct is tried second.
        int[] proxyModes = sBypassWpadProxy
            ? new int[] { 0, 2, 1 }
            : new int[] { 0, 1, 2 };
        // The first attempt may use caches and If-Range pinning. Both retries send no-cache and
        // drop If-Range.
        bool[] bypassSchedule = new bool[] { false, true, true };
        string lastError = "";
        for (int attempt = 0; attempt < proxyModes.Length; attempt++) {
            string inlineFrame = null;
            try {
                // Waits 300 ms before the second attempt and 600 ms before the third.
                if (attempt > 0) System.Threading.Thread.Sleep(attempt == 1 ? 300 : 600);
                RemoteContainerIndex idx = FetchIndex(rawUrl, allowLoopbackHttp, proxyModes[attempt], bypassSchedule[attempt]);
                // All three members are required. A missing one throws, which consumes this
                // attempt.
                byte[][] batch = idx.FetchSmallMembersBatch(new string[] { "latest.json", "legal/user-agreement.txt", "legal/privacy-policy.txt" });
                byte[] latest = batch[0], userAgreement = batch[1], privacyPolicy = batch[2];
                // Land the three files in a temp ZIP so LegalBundle can read them with the
                // local ZIP reader.
                string frame = Path.Combine(Path.GetTempPath(), "99sim-remote-meta-" + Guid.NewGuid().ToString("N") + ".99sim");
                // Set right after the path is chosen, so the finally block deletes the file even
                // if writing it fails.
                inlineFrame = frame;
                // CreateNew fails instead of overwriting an existing file, and the GUID in the
                // name keeps paths unique.
                using (FileStream fs = new FileStream(frame, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create, false, Encoding.UTF8)) {
                    WriteZipBytes(zip, "latest.json", latest);
                    WriteZipBytes(zip, "legal/user-agreement.txt", userAgreement);
                    WriteZipBytes(zip, "legal/privacy-policy.txt", privacyPolicy);
                }
                byte[] frameBytes;
                bundle = LegalBundle.LoadFromContainer(frame, out frameBytes);
                // Callers receive the latest.json bytes as Base64 behind this prefix.
                inlineManifest = InstallerOptions.InlineManifestPrefix + Convert.ToBase64String(frameBytes);
                return idx;
            } catch (Exception ex) {
                string message = ex.Message ?? "";
                if (ex.InnerException != null && !String.IsNullOrWhiteSpace(ex.InnerException.Message))
                    message = message + " (" + ex.InnerException.Message + ")";
                lastError = "remote_container_failed:" + message;
                continue;
            } finally {
                // Runs on success and on failure, so no temporary ZIP is left behind. A failed
                // delete is ignored.
                if (inlineFrame != null) {
                    try { File.Delete(inlineFrame); } catch { }
                }
            }
        }
        // Reached only after all three attempts failed. The caller gets null and the last error
        // text.
        error = lastError;
        return null;
    }

    private static void WriteZipBytes(ZipArchive zip, string entryName, byte[] data) {
        // Members are stored uncompressed, since the temporary ZIP only exists to be read back at
        // once.
        ZipArchiveEntry e = zip.CreateEntry(entryName, CompressionLevel.NoCompression);
        using (Stream s = e.Open()) s.Write(data, 0, data.Length);
    }
}
