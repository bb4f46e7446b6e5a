/*
 * Creates, publishes and replaces text and byte files so that each write is flushed to storage and
 * then read back or hashed before the call returns, and any failure throws with a fixed code
 * prefix. New files are opened with CreateNew after GenerationPath checks. Publication and
 * replacement write a uniquely named staging or sibling file first, then File.Move or File.Replace
 * it onto the target. The CAS variants compare the target's text and GenerationFileIdentity string
 * with caller expectations, re-check them just before the switch, and inspect the displaced backup
 * afterwards, swapping it back on a mismatch. TryReadImmutableText is the shared reader: it
 * returns the GenerationStagedText records that StageNewText, ReadStagedText and the CAS methods
 * compare.
 */
using System;
using System.IO;
using System.Text;

// Durable file creation/replacement used by generation utilities. The content write, flush and readback verification happen before callers
// expose or atomically switch the file, so a success status means a complete file has been written and flushed.
internal static class GenerationDurableFile {
    /// <summary>
    /// Used for every write and read here, so text is encoded and decoded the same way; the false
    /// argument means the encoding reports no byte-order-mark preamble.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

    /// <summary>
    /// Writes content as UTF-8 to a path that must not exist yet, then reads the whole file back
    /// and requires an ordinal match; empty content gives an empty file that still passes.
    /// </summary>
    public static void CreateNewText(string path, string content) {
        // RequirePlainDirectory's return value is passed on as the directory for the absence
        // check, so both the parent and the file name are checked before the stream opens.
        GenerationPath.RequireAbsentPath(GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(path)), Path.GetFileName(path));
        byte[] bytes = Utf8.GetBytes(content);
        // FileMode.CreateNew throws if something appeared at the path after the check above, so an
        // existing file is never overwritten; FileShare.None keeps other handles out while
        // writing.
        using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
            stream.Write(bytes, 0, bytes.Length);
            // Flush(true) flushes to the storage device as well as out of the stream buffer, which
            // is what the later success status relies on.
            stream.Flush(true);
        }
        if (!string.Equals(File.ReadAllText(path, Utf8), content, StringComparison.Ordinal))
            throw new IOException("DURABLE_READBACK_MISMATCH:" + Path.GetFileName(path));
    }

    public static void CreateNewBytes(string path, byte[] bytes) {
        string ignored;
        CreateNewBytes(path, bytes, out ignored);
    }

    /// <summary>
    /// createdIdentity stays null if anything throws before the handle check, so callers must not
    /// use it after an exception.
    /// </summary>
    public static void CreateNewBytes(string path, byte[] bytes, out string createdIdentity) {
        createdIdentity = null;
        GenerationPath.RequireAbsentPath(GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(path)), Path.GetFileName(path));
        using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.WriteThrough)) {
            // The identity is taken from the open handle before any bytes are written, so it
            // describes the object this call created rather than whatever later sits at the path.
            createdIdentity = GenerationFileIdentity.RequireSingleLinkRegularFileHandle(stream, Path.GetFileName(path));
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        // Compares digests instead of decoded text, since arbitrary bytes need not be valid UTF-8.
        if (!string.Equals(GenerationHash.File(path), GenerationHash.Bytes(bytes), StringComparison.Ordinal))
            throw new IOException("DURABLE_READBACK_MISMATCH:" + Path.GetFileName(path));
    }

    // Output is first written to a durable staging file, its digest is verified, and only then is it moved
    // to the target, which must be absent. The published file is hashed again after the move.
    public static void PublishNewBytes(string stagingDirectory, string target, byte[] bytes) {
        if (bytes == null) throw new ArgumentNullException("bytes");
        GenerationPath.RequirePlainDirectory(stagingDirectory);
        GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(target));
        // A random name, .publish- plus the 32 hex digits of the N format, keeps concurrent
        // publications in one staging directory from colliding.
        string stagedPath = Path.Combine(stagingDirectory, ".publish-" + Guid.NewGuid().ToString("N"));
        CreateNewBytes(stagedPath, bytes);
        string expected = GenerationHash.Bytes(bytes);
        if (!string.Equals(GenerationHash.File(stagedPath), expected, StringComparison.OrdinalIgnoreCase))
            throw new IOException("STAGED_PUBLICATION_HASH_MISMATCH");
        GenerationPath.RequirePlainDirectory(stagingDirectory);
        // The staging directory is checked again and the staged file's identity captured just
        // before the move, narrowing the gap between verification and publication.
        GenerationFileIdentity.CaptureImmutableFile(stagedPath);
        GenerationPath.RequireAbsentPath(GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(target)), Path.GetFileName(target));
        // File.Move does not overwrite an existing destination, so a target created after the
        // absence check makes the move throw instead of being replaced.
        File.Move(stagedPath, target);
        // Hashing after the move confirms the bytes now at the published name are the ones
        // verified in staging.
        if (!string.Equals(GenerationHash.File(target), expected, StringComparison.OrdinalIgnoreCase))
            throw new IOException("PUBLISHED_FILE_HASH_MISMATCH:" + Path.GetFileName(target));
    }

    public static void PublishNewText(string stagingDirectory, string target, string content) {
        PublishNewBytes(stagingDirectory, target, Utf8.GetBytes(content));
        // A second check on decoded text, so a publication fails if either the digest or the
        // ordinal text comparison differs.
        if (!string.Equals(File.ReadAllText(target, Utf8), content, StringComparison.Ordinal))
            throw new IOException("PUBLISHED_TEXT_READBACK_MISMATCH:" + Path.GetFileName(target));
    }

    /// <summary>
    /// The target keeps its old content until the single File.Replace or File.Move switch; when it
    /// existed, its old content ends up at backupPath.
    /// </summary>
    public static void ReplaceText(string target, string content, string backupPath) {
        GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(target));
        // Example: settings.json gets the sibling settings.json.new- plus 32 hex digits, in the
        // same directory as the target.
        string replacement = target + ".new-" + Guid.NewGuid().ToString("N");
        CreateNewText(replacement, content);
        try {
            // An existing target is replaced with a backup; a missing one is created by moving the replacement.
            bool targetExists = GenerationPath.RequirePlainFileOrAbsent(target);
            GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(replacement));
            GenerationFileIdentity.CaptureImmutableFile(replacement);
            if (targetExists) {
                GenerationPath.RequireAbsentPath(GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(backupPath)), Path.GetFileName(backupPath));
                // File.Replace puts the replacement under the target name, removes the replacement
                // name and keeps the previous target at backupPath; true ignores metadata merge
                // errors.
                File.Replace(replacement, target, backupPath, true);
            }
            else {
                GenerationPath.RequireAbsentPath(GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(target)), Path.GetFileName(target));
                File.Move(replacement, target);
            }
            if (!string.Equals(File.ReadAllText(target, Utf8), content, StringComparison.Ordinal))
                throw new IOException("ATOMIC_REPLACE_READBACK_MISMATCH:" + Path.GetFileName(target));
        } finally {
            // After a successful switch the replacement name is gone, so this only cleans up when
            // an earlier step threw, and it swallows its own errors so the original exception is
            // not masked.
            try { if (File.Exists(replacement)) File.Delete(replacement); } catch { }
        }
    }

    // Compare-and-swap replacement for shared files: the target must be absent when no content is expected,
    // or hold exactly the expected content, before it is replaced.
    public static void ReplaceTextCas(string target, string content, string expectedContent, string backupPath) {
        GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(target));
        string replacement = target + ".new-" + Guid.NewGuid().ToString("N");
        CreateNewText(replacement, content);
        // Null or empty expectedContent means no target is expected, so an empty file can never be
        // the expected prior state.
        bool targetExpected = !string.IsNullOrEmpty(expectedContent);
        try {
            bool targetExists = GenerationPath.RequirePlainFileOrAbsent(target);
            // Example: expectedContent "a" with a missing target, or null with an existing one,
            // throws here before anything is moved.
            if (targetExists != targetExpected) throw new InvalidOperationException("ATOMIC_REPLACE_CAS_PRESENCE_MISMATCH");
            if (!targetExists) {
                GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(replacement));
                GenerationFileIdentity.CaptureImmutableFile(replacement);
                GenerationPath.RequireAbsentPath(GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(target)), Path.GetFileName(target));
                File.Move(replacement, target);
            } else {
                string current = File.ReadAllText(target, Utf8);
                // Capture the target's identity alongside its content. The displaced backup must carry this
                // identity after the replace; otherwise another object was swapped out and the replace is undone.
                string expectedIdentity = GenerationFileIdentity.Capture(target);
                if (!string.Equals(current, expectedContent, StringComparison.Ordinal))
                    throw new InvalidOperationException("ATOMIC_REPLACE_CAS_CONTENT_MISMATCH");
                GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(replacement));
                GenerationFileIdentity.CaptureImmutableFile(replacement);
                GenerationStagedText proven;
                // The bracketed re-read repeats the content check and also requires the identity
                // captured earlier, so a target changed since the first read aborts the swap.
                if (!TryReadImmutableText(target, out proven) || !string.Equals(proven.Payload, expectedContent, StringComparison.Ordinal) || !string.Equals(proven.Identity, expectedIdentity, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("ATOMIC_REPLACE_CAS_OBJECT_CHANGED");
                GenerationPath.RequireAbsentPath(GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(backupPath)), Path.GetFileName(backupPath));
                File.Replace(replacement, target, backupPath, true);
                // Recorded so the rollback below runs only if the target is still the file this
                // call installed.
                string replaced = GenerationFileIdentity.Capture(target);
                string removedContent = File.ReadAllText(backupPath, Utf8);
                string removedIdentity = GenerationFileIdentity.Capture(backupPath);
                if (!string.Equals(removedContent, expectedContent, StringComparison.Ordinal) || !string.Equals(removedIdentity, expectedIdentity, StringComparison.OrdinalIgnoreCase)) {
                    string currentIdentity = GenerationFileIdentity.Capture(target);
                    // If the target no longer holds this call's content and identity, it is left
                    // alone and only the mismatch is reported.
                    if (string.Equals(File.ReadAllText(target, Utf8), content, StringComparison.Ordinal) && string.Equals(currentIdentity, replaced, StringComparison.OrdinalIgnoreCase)) {
                        string rejected = backupPath + ".rejected-" + Guid.NewGuid().ToString("N");
                        GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(backupPath));
                        GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(target));
                        GenerationFileIdentity.CaptureImmutableFile(backupPath);
                        GenerationFileIdentity.CaptureImmutableFile(target);
                        GenerationPath.RequireAbsentPath(GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(rejected)), Path.GetFileName(rejected));
                        // The backup returns to the target name; the just-installed file is kept
                        // under a fresh .rejected- name rather than deleted.
                        File.Replace(backupPath, target, rejected, true);
                        if (!string.Equals(GenerationFileIdentity.Capture(target), removedIdentity, StringComparison.OrdinalIgnoreCase)) throw new IOException("ATOMIC_REPLACE_CAS_RESTORE_IDENTITY_MISMATCH");
                    }
                    // Thrown whether or not the rollback ran, so a displaced-object mismatch
                    // always fails the call.
                    throw new InvalidOperationException("ATOMIC_REPLACE_CAS_DISPLACED_OBJECT_MISMATCH");
                }
            }
            if (!string.Equals(File.ReadAllText(target, Utf8), content, StringComparison.Ordinal))
                throw new IOException("ATOMIC_REPLACE_READBACK_MISMATCH:" + Path.GetFileName(target));
        } finally {
            try { if (File.Exists(replacement)) File.Delete(replacement); } catch { }
        }
    }

    // Stage a NEW immutable file and return its digest and identity. It does NOT publish.
    public static GenerationStagedText StageNewText(string path, string content) {
        // CreateNewText has already verified the readback, so the digest comes from the in-memory
        // content while the identity is captured from the file on disk.
        CreateNewText(path, content);
        return new GenerationStagedText {
            Path = path, Payload = content, Sha256 = GenerationHash.Text(content), Identity = GenerationFileIdentity.CaptureImmutableFile(path)
        };
    }

    /// <summary>
    /// A missing file throws FileNotFoundException, and payload, digest and identity must all match
    /// the values a StageNewText record carries.
    /// </summary>
    public static GenerationStagedText ReadStagedText(string path, string expectedPayload, string expectedSha256, string expectedIdentity) {
        GenerationStagedText proven;
        if (!TryReadImmutableText(path, out proven)) throw new FileNotFoundException("STAGED_TEXT_MISSING", path);
        if (!string.Equals(proven.Payload, expectedPayload, StringComparison.Ordinal) || !string.Equals(proven.Sha256, expectedSha256, StringComparison.OrdinalIgnoreCase) || !string.Equals(proven.Identity, expectedIdentity, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("STAGED_TEXT_IDENTITY_MISMATCH:" + Path.GetFileName(path));
        return proven;
    }

    public static GenerationStagedText ObserveStagedText(string path) {
        GenerationStagedText proven;
        if (!TryReadImmutableText(path, out proven)) throw new FileNotFoundException("STAGED_TEXT_MISSING", path);
        return proven;
    }

    // Capture the file identity before and after reading its text; an identity change discards the payload.
    // Only then is the payload hashed. A missing path returns false; a directory or reparse point is an error.
    public static bool TryReadImmutableText(string path, out GenerationStagedText staged) {
        staged = null;
        FileAttributes attrs;
        // Only the two not-found exceptions mean absence; any other failure, such as denied
        // access, propagates.
        try { attrs = File.GetAttributes(path); }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        if ((attrs & FileAttributes.Directory) != 0) throw new InvalidDataException("AUTHORITY_PATH_NOT_REGULAR_FILE:" + Path.GetFileName(path));
        if ((attrs & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("AUTHORITY_PATH_REPARSE_FORBIDDEN:" + Path.GetFileName(path));
        string identityBefore = GenerationFileIdentity.CaptureImmutableFile(path);
        string payload = File.ReadAllText(path, Utf8);
        string identityAfter = GenerationFileIdentity.CaptureImmutableFile(path);
        // A change between captures throws rather than returning false, so callers never get a
        // payload that may span two objects.
        if (!string.Equals(identityBefore, identityAfter, StringComparison.OrdinalIgnoreCase)) throw new IOException("AUTHORITY_TEXT_OBJECT_CHANGED:" + Path.GetFileName(path));
        staged = new GenerationStagedText {
            Path = path, Payload = payload, Sha256 = GenerationHash.Text(payload), Identity = identityAfter
        };
        return true;
    }

    // Exact expected-object CAS. The staged file and the target are re-read before the replace, and the target
    // must still match the expected payload and identity. The displaced backup is re-read afterwards; on a
    // mismatch the replacement is reversed when the installed file is still the staged one.
    public static void ReplaceStagedTextCas(string target, GenerationStagedText staged, string expectedContent, string expectedIdentity, string backupPath) {
        // The staged file is verified here, again inside each branch, and through the target at
        // the end, so a staged file altered after staging is rejected at each point.
        if (staged == null) throw new ArgumentNullException("staged");
        ReadStagedText(staged.Path, staged.Payload, staged.Sha256, staged.Identity);
        GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(target));
        bool targetExpected = !string.IsNullOrEmpty(expectedContent);
        // Content and identity must be both empty or both set; expected content with an empty
        // identity throws before the target is read.
        if (targetExpected != !string.IsNullOrEmpty(expectedIdentity)) throw new InvalidDataException("ATOMIC_REPLACE_CAS_EXPECTED_IDENTITY_INVALID");
        GenerationStagedText current;
        // TryReadImmutableText throws for a directory or reparse point, so only a regular file or
        // absence reaches the presence comparison.
        bool targetExists = TryReadImmutableText(target, out current);
        if (targetExists != targetExpected) throw new InvalidOperationException("ATOMIC_REPLACE_CAS_PRESENCE_MISMATCH");
        if (!targetExists) {
            ReadStagedText(staged.Path, staged.Payload, staged.Sha256, staged.Identity);
            GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(staged.Path));
            GenerationPath.RequireAbsentPath(GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(target)), Path.GetFileName(target));
            File.Move(staged.Path, target);
        } else {
            GenerationStagedText staleBackup;
            // Any readable file already at backupPath aborts, so an old backup is never mistaken
            // for the displaced object.
            if (TryReadImmutableText(backupPath, out staleBackup)) throw new InvalidOperationException("ATOMIC_REPLACE_CAS_BACKUP_OCCUPIED");
            if (!string.Equals(current.Payload, expectedContent, StringComparison.Ordinal) || !string.Equals(current.Identity, expectedIdentity, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("ATOMIC_REPLACE_CAS_EXPECTED_OBJECT_MISMATCH");
            ReadStagedText(staged.Path, staged.Payload, staged.Sha256, staged.Identity);
            GenerationStagedText reread;
            // Re-reading just before the switch shortens the window in which another writer could
            // change the target after the first comparison.
            if (!TryReadImmutableText(target, out reread) || !string.Equals(reread.Payload, expectedContent, StringComparison.Ordinal) || !string.Equals(reread.Identity, expectedIdentity, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("ATOMIC_REPLACE_CAS_EXPECTED_OBJECT_CHANGED");
            GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(staged.Path));
            GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(target));
            GenerationPath.RequireAbsentPath(GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(backupPath)), Path.GetFileName(backupPath));
            // The staged name disappears and its object becomes the target, which is why the final
            // check compares the target with the staged record.
            File.Replace(staged.Path, target, backupPath, true);
            GenerationStagedText displaced;
            if (!TryReadImmutableText(backupPath, out displaced)) throw new InvalidOperationException("ATOMIC_REPLACE_CAS_DISPLACED_OBJECT_MISSING");
            if (!string.Equals(displaced.Payload, expectedContent, StringComparison.Ordinal) || !string.Equals(displaced.Identity, expectedIdentity, StringComparison.OrdinalIgnoreCase)) {
                GenerationStagedText installed;
                // Reverse only when the target is still exactly the staged object; if it has
                // changed since, it is left in place and only the error is raised.
                if (TryReadImmutableText(target, out installed) && string.Equals(installed.Payload, staged.Payload, StringComparison.Ordinal) && string.Equals(installed.Identity, staged.Identity, StringComparison.OrdinalIgnoreCase)) {
                    string rejected = backupPath + ".rejected-" + Guid.NewGuid().ToString("N");
                    GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(backupPath));
                    GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(target));
                    GenerationFileIdentity.CaptureImmutableFile(backupPath);
                    GenerationFileIdentity.CaptureImmutableFile(target);
                    GenerationPath.RequireAbsentPath(GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(rejected)), Path.GetFileName(rejected));
                    // The backup goes back to the target name and the staged object is parked
                    // under a unique .rejected- name.
                    File.Replace(backupPath, target, rejected, true);
                    GenerationStagedText restored;
                    // The restored target must carry the identity of the object that was
                    // displaced.
                    if (!TryReadImmutableText(target, out restored) || !string.Equals(restored.Identity, displaced.Identity, StringComparison.OrdinalIgnoreCase)) throw new IOException("ATOMIC_REPLACE_CAS_RESTORE_IDENTITY_MISMATCH");
                }
                throw new InvalidOperationException("ATOMIC_REPLACE_CAS_DISPLACED_OBJECT_MISMATCH");
            }
        }
        GenerationStagedText final;
        // Final check for both branches: payload, digest and identity of the target must equal the
        // staged record.
        if (!TryReadImmutableText(target, out final) || !string.Equals(final.Payload, staged.Payload, StringComparison.Ordinal) || !string.Equals(final.Sha256, staged.Sha256, StringComparison.OrdinalIgnoreCase) || !string.Equals(final.Identity, staged.Identity, StringComparison.OrdinalIgnoreCase))
            throw new IOException("ATOMIC_REPLACE_STAGED_OBJECT_MISMATCH:" + Path.GetFileName(target));
    }

    // Move one verified object from the target path to an absent quarantine path. If the moved object does not
    // match what was verified and the target is still free, it is moved back.
    public static void QuarantineTextCas(string target, string expectedContent, string expectedIdentity, string quarantinePath) {
        // Unlike the replace methods, where empty means absent, quarantine needs a known non-empty
        // prior content.
        if (string.IsNullOrEmpty(expectedContent)) throw new ArgumentException("ATOMIC_QUARANTINE_EXPECTED_CONTENT_REQUIRED", "expectedContent");
        GenerationStagedText installed;
        if (!TryReadImmutableText(target, out installed)) throw new InvalidOperationException("ATOMIC_QUARANTINE_CAS_PRESENCE_MISMATCH");
        GenerationStagedText occupied;
        // A readable file at the quarantine path aborts; a directory or reparse point there makes
        // TryReadImmutableText throw instead.
        if (TryReadImmutableText(quarantinePath, out occupied)) throw new InvalidOperationException("ATOMIC_QUARANTINE_DESTINATION_OCCUPIED");
        GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(quarantinePath));
        if (!string.Equals(installed.Payload, expectedContent, StringComparison.Ordinal) || !string.Equals(installed.Identity, expectedIdentity, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("ATOMIC_QUARANTINE_CAS_OBJECT_MISMATCH");
        GenerationStagedText reread;
        if (!TryReadImmutableText(target, out reread) || !string.Equals(reread.Payload, expectedContent, StringComparison.Ordinal) || !string.Equals(reread.Identity, expectedIdentity, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("ATOMIC_QUARANTINE_CAS_OBJECT_CHANGED");
        GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(target));
        GenerationPath.RequireAbsentPath(GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(quarantinePath)), Path.GetFileName(quarantinePath));
        File.Move(target, quarantinePath);
        GenerationStagedText displaced;
        // The moved file must match the expected content plus the digest and identity recorded by
        // the first read.
        if (!TryReadImmutableText(quarantinePath, out displaced) || !string.Equals(displaced.Payload, expectedContent, StringComparison.Ordinal) || !string.Equals(displaced.Sha256, installed.Sha256, StringComparison.OrdinalIgnoreCase) || !string.Equals(displaced.Identity, installed.Identity, StringComparison.OrdinalIgnoreCase)) {
            GenerationStagedText intruder, moved;
            // Move back only when the target is still free and the quarantine path still holds a
            // readable file; otherwise the object stays where it is and the call still throws.
            if (!TryReadImmutableText(target, out intruder) && TryReadImmutableText(quarantinePath, out moved)) {
                GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(quarantinePath));
                GenerationPath.RequireAbsentPath(GenerationPath.RequirePlainDirectory(Path.GetDirectoryName(target)), Path.GetFileName(target));
                File.Move(quarantinePath, target);
            }
            throw new InvalidOperationException("ATOMIC_QUARANTINE_DISPLACED_OBJECT_MISMATCH");
        }
    }
}
