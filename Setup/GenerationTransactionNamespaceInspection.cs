/*
 * Mutable record of three flags, a code string and an attempt list.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal sealed class GenerationTransactionNamespaceInspection
{
    public bool Exists;
    public bool Corrupt;
    public bool Retryable;
    public string Code;
    /// <summary>
    /// Starts empty; readonly fixes only the reference, so entries can still be added.
    /// </summary>
    public readonly List<string> Attempts = new List<string>();
}
