/*
 * Holds what was learned about one generation attempt and its directory: the receipts read, the
 * last receipt's sequence, state and hash, a pending receipt, and how the attempt was classified.
 */
using System.Collections.Generic;
using System.IO;

internal sealed class GenerationAttemptInspection {
    public string AttemptId, Directory, PendingReceiptPath, PendingReceiptIdentity;
    public bool Corrupt, Structural, Retryable, Terminal;
    public string Code, LastState, LastReceiptSha256;
    public int LastSeq;
    public Dictionary<string, object> LastReceipt;
    public readonly List<Dictionary<string, object>> Receipts = new List<Dictionary<string, object>>();
}
