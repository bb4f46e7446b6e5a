/*
 * Removes a retired vault directory tree under a staging store, but only after checking that the
 * tree on disk still matches a recorded ownership shape. Finish checks the attempt history, where
 * its journal lives and the store path. It then pins the path from root to store and confirms the
 * root's identity. Shape builds a tree from the ownership map of relative paths to identities.
 * Walk compares the disk with that tree twice, first only verifying, then removing directories
 * from the bottom up. Pins are disposed in reverse order on every exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

internal sealed class GenerationRetiredDirectories
{
    private sealed class Node
    {
        internal string Identity;
        /// <summary>
        /// Keyed by leaf name without regard to case, so an on-disk entry matches its recorded name
        /// whatever its casing.
        /// </summary>
        internal readonly Dictionary<string, Node> Children = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
    }

    private static Node Shape(Dictionary<string, object> ownership)
    {
        Node root = new Node { Identity = GenerationJson.String(ownership, "directoryIdentity", true) };
        Dictionary<string, Node> paths = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
        // The empty relative path stands for the vault itself, so top-level entries like "a" find
        // it through GetDirectoryName returning an empty string.
        paths.Add(string.Empty, root);
        foreach (KeyValuePair<string, object> entry in GenerationJson.Object(ownership, "directories"))
        {
            string relative = GenerationPath.Relative(entry.Key);
            // Rejects paths deeper than 128 segments, missing or empty identities, and paths that
            // repeat after normalizing; for example "a\\b" has 2 segments.
            if (relative.Split('\\').Length > 128 || string.IsNullOrEmpty(entry.Value as string) || paths.ContainsKey(relative)) throw new InvalidDataException("RETIRE_DIRECTORY_SHAPE_INVALID");
            paths.Add(relative, new Node { Identity = (string)entry.Value });
        }
        // Parents are linked only after every path is collected, so map order doesn't matter, but
        // a path whose parent was never listed is rejected.
        foreach (KeyValuePair<string, Node> entry in paths)
        {
            if (entry.Key == string.Empty) continue;
            Node parent;
            if (!paths.TryGetValue(Path.GetDirectoryName(entry.Key) ?? string.Empty, out parent)) throw new InvalidDataException("RETIRE_DIRECTORY_PARENT_UNPROVEN");
            parent.Children.Add(Path.GetFileName(entry.Key), entry.Value);
        }
        return root;
    }

    private static void Walk(string path, Node node, bool remove, RetirementDiskUsage usage, Action<string> interrupt)
    {
        // The pin covers the identity check and the visits to the children, and it ends before
        // this directory is removed below.
        using (GenerationFileIdentity.OpenPinnedDirectory(path))
        {
            if (GenerationFileIdentity.Capture(path) != node.Identity) throw new InvalidDataException("RETIRE_DIRECTORY_ID_CHANGED");
            GenerationFileIdentity.RequireNoRetiredDirectoryStreams(path);
            List<KeyValuePair<string, Node>> entries = new List<KeyValuePair<string, Node>>();
            foreach (string entry in Directory.EnumerateFileSystemEntries(path))
            {
                Node child;
                // Any unlisted entry aborts, including a file. Listed children missing from disk
                // are tolerated.
                if (!node.Children.TryGetValue(Path.GetFileName(entry), out child)) throw new InvalidDataException("RETIRE_DIRECTORY_EXTRA_ENTRY");
                entries.Add(new KeyValuePair<string, Node>(entry, child));
            }
            // Counts listed children absent from disk; 3 listed with 1 present adds 2.
            if (remove) usage.AlreadyAbsentDirectories += node.Children.Count - entries.Count;
            foreach (KeyValuePair<string, Node> entry in entries) Walk(entry.Key, entry.Value, remove, usage, interrupt);
        }
        if (!remove) return;
        // Children were already removed by the recursive calls, so this runs in post-order on a
        // directory expected to be empty.
        GenerationFileIdentity.RemoveOwnedEmptyDirectory(path, node.Identity, interrupt);
        usage.RemovedDirectories++;
        if (interrupt != null) interrupt("directory_removed");
    }

    internal static void Finish(string root, GenerationAttemptInspection history, string store, string vaultLeaf, Dictionary<string, object> ownership, RetirementDiskUsage usage, Action<string> interrupt)
    {
        root = Path.GetFullPath(root).TrimEnd('\\');
        store = Path.GetFullPath(store).TrimEnd('\\');
        string attempt = GenerationJson.String(ownership, "attemptId", true);
        if (!Regex.IsMatch(attempt, "^[0-9a-f]{32}\\z") || vaultLeaf != "retired-version-v1" || history == null || history.AttemptId != attempt || !history.Terminal || history.Corrupt || history.Retryable)
            throw new InvalidDataException("RETIRE_DIRECTORY_HISTORY_INVALID");
        string historyDirectory = Path.GetFullPath(history.Directory).TrimEnd('\\');
        // The history directory must be the live transaction folder, or a closed-history v1 or v2
        // folder under a 64-hex-digit group name.
        string oldTransaction = GenerationPath.UnderRoot(root, "install/transactions/" + attempt);
        if (!string.Equals(historyDirectory, oldTransaction, StringComparison.OrdinalIgnoreCase))
        {
            string groupName = Path.GetFileName(Path.GetDirectoryName(historyDirectory));
            if (!Regex.IsMatch(groupName, "^[0-9a-f]{64}\\z") ||
                (!string.Equals(historyDirectory, GenerationPath.UnderRoot(root, "install/closed-history-v1/" + groupName + "/" + attempt), StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(historyDirectory, GenerationPath.UnderRoot(root, "install/closed-history-v2/" + groupName + "/" + attempt), StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("RETIRE_DIRECTORY_JOURNAL_INVALID");
        }
        if (!string.Equals(store, Path.Combine(historyDirectory, "private-staging"), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("RETIRE_DIRECTORY_STORE_INVALID");
        List<IDisposable> pins = new List<IDisposable>();
        try
        {
            GenerationRetirement.PinToRoot(root, store, pins);
            if (GenerationFileIdentity.Capture(root) != GenerationJson.String(ownership, "rootIdentity", true)) throw new InvalidDataException("RETIRE_DIRECTORY_ROOT_CHANGED");
            // An absent vault counts as one already-absent directory and ends the call without
            // walking.
            if (!GenerationPath.TryRequireOwnedPlainDirectory(store, vaultLeaf))
            {
                usage.AlreadyAbsentDirectories++;
                return;
            }
            Node expected = Shape(ownership);
            string vault = Path.Combine(store, vaultLeaf);
            // The verify-only pass runs first so that a mismatch anywhere throws before any
            // directory is deleted.
            Walk(vault, expected, false, usage, null);
            Walk(vault, expected, true, usage, interrupt);
        }
        finally { for (int i = pins.Count - 1; i >= 0; i--) pins[i].Dispose(); }
    }
}
