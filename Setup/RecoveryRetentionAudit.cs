/*
 * Finishes generation retention for one recovered attempt and writes an append-only JSONL audit of
 * it under root\logs. First, outside any lock, the recovery result must name this attempt with a
 * known outcome. Then, holding the root mutex, the outcome is checked again and the transaction
 * journal must be terminal, uncorrupted, not retryable and for this attempt. Each audit record is
 * canonical JSON with a sequence number, the root and file identities and the terminal receipt
 * hash, flushed to disk. Every exception is caught and reported on stderr with the phase reached,
 * and pinned handles are released in reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

internal static class RecoveryRetentionAudit {
    internal static void Run(string root,string attempt,GenerationRecoveryResult recovery) {
        var retained=new List<IDisposable>();
        // phase records how far the run got; the stderr line and the last audit state both report
        // it.
        string phase="audit_admission";
        try {
            if(recovery.ExactAttemptId!=attempt||recovery.ExactAttemptOutcome==GenerationExactAttemptOutcome.Unknown) throw new InvalidDataException("RECOVERY_EXACT_OUTCOME_REQUIRED");
            root=GenerationPath.RequirePlainDirectory(root);
            using(GenerationRootMutex.Acquire(root)) {
                // The handles added to retained stay open until the finally block disposes them.
                GenerationRetirement.PinToRoot(Path.GetPathRoot(root),root,retained);
                // The outcome is read again under the mutex, so any change since the recovery step
                // aborts before retention runs.
                if(GenerationRecovery.VerifyExactAttemptOutcome(root,attempt,true,false)!=recovery.ExactAttemptOutcome) throw new InvalidDataException("RECOVERY_EXACT_OUTCOME_CHANGED");
                var record=GenerationJournal.Inspect(GenerationPath.RequireOwnedPlainDirectory(root,"install/transactions/"+attempt,false));
                if(!record.Terminal||record.Corrupt||record.Retryable||record.AttemptId!=attempt) throw new InvalidDataException("RECOVERY_TERMINAL_PROOF_CHANGED");
                string logDir=GenerationPath.RequireOwnedPlainDirectory(root,"logs",true);
                retained.Add(GenerationFileIdentity.OpenPinnedDirectory(logDir));
                string sessionId=Guid.NewGuid().ToString("N");
                string rootIdentity=GenerationFileIdentity.Capture(root);
                string logPath=Path.Combine(logDir,"recovery-retention-"+sessionId+".jsonl");
                using(FileStream stream=new FileStream(logPath,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.Read)) {
                    // The identity taken from the open handle must match the identity captured by
                    // path, which proves the path names the file this stream writes.
                    string fileIdentity=GenerationFileIdentity.RequireSingleLinkRegularFileHandle(stream,"recovery audit");
                    if(GenerationFileIdentity.CaptureImmutableFile(logPath)!=fileIdentity) throw new IOException("RECOVERY_AUDIT_ID_CHANGED");
                    using(StreamWriter writer=new StreamWriter(stream,new UTF8Encoding(false))) {
                        int sequence=0;
                        // sequence starts at 1 for the first record and goes up by one per record.
                        // Each record is flushed through to disk before the next one.
                        Action<string,string> render=delegate(string state,string line) {
                            Dictionary<string,object> entry=new Dictionary<string,object>();
                            entry["recordKind"]="recovery_retention_audit_v1";entry["session"]=sessionId;entry["sequence"]=++sequence;entry["attemptId"]=attempt;entry["terminalSha256"]=record.LastReceiptSha256;entry["rootIdentity"]=rootIdentity;entry["fileIdentity"]=fileIdentity;entry["state"]=state;entry["utc"]=DateTime.UtcNow.ToString("o",System.Globalization.CultureInfo.InvariantCulture);entry["productLine"]=line;
                            writer.WriteLine(GenerationJson.Canonical(entry));writer.Flush();stream.Flush(true);
                        };
                        // The first record says results are unknown, so a run cut short still
                        // leaves a trace.
                        render("retention_pending_results_unknown",recovery.ExactAttemptOutcome.ToString());
                        phase="material";
                        bool writable=true;
                        // Retention output must arrive in this order: a
                        // TRANSACTION_MATERIAL_RETENTION: line, then one VERSION_RETIREMENT or
                        // VERSION_RETIREMENT_HOLD line. For example, a material line followed by
                        // "VERSION_RETIREMENT x" writes two records and ends in phase recorded.
                        // Any other line, or any line after recorded, throws. After one failure
                        // writable stays false, so later calls throw IOException at once.
                        Action<string> emit=delegate(string line) {
                            if(!writable) throw new IOException("RECOVERY_AUDIT_WRITE_FAILED");
                            try {
                                if(phase=="material"&&line.StartsWith("TRANSACTION_MATERIAL_RETENTION:",StringComparison.Ordinal)) { render("material_reported_version_pending",line); phase="version"; }
                                else if(phase=="version"&&line.StartsWith("VERSION_RETIREMENT ",StringComparison.Ordinal)) { render("version_reported",line); phase="recorded"; }
                                else if(phase=="version"&&line.StartsWith("VERSION_RETIREMENT_HOLD ",StringComparison.Ordinal)) { render("version_result_unknown",line); phase="recorded"; }
                                else throw new InvalidDataException("RECOVERY_RETENTION_OUTPUT_UNKNOWN");
                            } catch { writable=false; throw; }
                        };
                        // When retention throws and the audit can still be written, a last
                        // "<phase>_result_unknown" record carries the exception type name. The
                        // exception is then rethrown to the outer handler.
                        try { InstallGuards.FinishGenerationRetention(root,attempt,emit,null); }
                        catch(Exception error) { if(writable) render(phase+"_result_unknown",error.GetType().Name); throw; }
                    }
                }
            }
        } catch(Exception error) {
            // An IOException while writing to stderr is ignored so the finally block still
            // releases the pinned handles.
            try { Console.Error.WriteLine("RECOVERY_RETENTION_HOLD phase="+phase+" reason="+error.GetType().Name+" detail="+error.Message); } catch(IOException) { }
        } finally { for(int index=retained.Count-1;index>=0;index--) retained[index].Dispose(); }
    }
}
