/*
 * Collects timing samples through an observer delegate into a fixed grid of scope-by-category
 * aggregates, then turns them into one canonical JSON report that is handed to an output
 * authority. Record adds each sample under the shared lock. Complete copies the counters under
 * that lock, builds and publishes the report outside it, and then marks the session completed.
 * Once publishing starts, no more samples are accepted. A concurrent or later Complete call waits
 * for the first one and returns its stored result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

internal sealed class InstallerPerformanceDiagnosticSession
{
  /// <summary>
  /// Limit on the UTF-8 byte length of the canonical report; a longer report is reported as a write
  /// failure instead of being published.
  /// </summary>
  private const int MaxReportBytes = 65536;
  /// <summary>
  /// The array order gives the first index of aggregates; Complete's HasSamples(snapshot,0) depends
  /// on container-materialization staying first.
  /// </summary>
  private static readonly string[] Scopes = new string[] {
    "container-materialization","pretransaction-verification",
    "candidate-materialization","package-tree"
  };
  private static readonly string[] Categories = new string[] {
    "measurement-window","zip-preflight","zip-extract-read",
    "installed-component-read","target-write","durable-flush",
    "file-identity-sha","directory-tree-scan","other-residual"
  };
  private readonly InstallerPerformanceDiagnosticOutputAuthority outputAuthority;
  private readonly string diagnosticBuildId;
  private readonly long startedAtTimestamp;
  private readonly string startedAtUtc;
  private readonly InstallerPerformanceObserver observer;
  private long sampleCount, unclassifiedSampleCount;
  private bool publishing;
  private bool completed;
  private readonly object sync = new object();
  /// <summary>
  /// Indexed [scope, category]; a cell with Count 0 has no samples and is left out of the report.
  /// </summary>
  private readonly Aggregate[,] aggregates = new Aggregate[Scopes.Length, Categories.Length];
  private string completionError = "";
  /// <summary>
  /// A value type, so Record has to copy a cell, change the copy and write it back.
  /// </summary>
  private struct Aggregate
  {
    public long Count, ElapsedTicks, MaxElapsedTicks, WorkUnits;
  }
  internal InstallerPerformanceDiagnosticSession(
    InstallerPerformanceDiagnosticOutputAuthority authority, string buildId)
  {
    if (authority == null) throw new ArgumentNullException("authority");
    outputAuthority=authority; diagnosticBuildId=buildId;
    startedAtTimestamp=Stopwatch.GetTimestamp();
    startedAtUtc=DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture);
    observer=Record;
  }
  internal InstallerPerformanceObserver Observer { get { return observer; } }
  internal bool IsCompleted { get { lock(sync) return completed; } }
  /// <summary>
  /// Returns "" on success or an error code otherwise; the first outcome is kept, so a failed
  /// publish is never retried.
  /// </summary>
  internal string Complete(bool success,string failureMessage)
  {
    long endedAtTicks,sampleSnapshot,unclassifiedSnapshot;
    Aggregate[,] snapshot;
    lock(sync)
    {
      while(publishing&&!completed) Monitor.Wait(sync);
      if(completed) return completionError;
      endedAtTicks=Stopwatch.GetTimestamp();
      sampleSnapshot=sampleCount;unclassifiedSnapshot=unclassifiedSampleCount;
      snapshot=new Aggregate[Scopes.Length,Categories.Length];
      Array.Copy(aggregates,snapshot,aggregates.Length);
      // Set before the lock is released so Record drops samples that arrive while the report is
      // being built.
      publishing=true;
      // Detaches the global observer only if it still points at this session's delegate.
      if(InstallerPerformanceDiagnostics.Observer==observer) InstallerPerformanceDiagnostics.Observer=null;
    }
    string result="PERFORMANCE_DIAGNOSTICS_REPORT_WRITE_FAILED:UNKNOWN";
    try
    {
      var aggregateList=new List<object>(Scopes.Length*Categories.Length);
      for(int s=0;s<Scopes.Length;s++) for(int c=0;c<Categories.Length;c++){
        // Only cells with samples are emitted; with three populated cells the list has three
        // entries.
        Aggregate a=snapshot[s,c]; if(a.Count==0)continue;
        aggregateList.Add(new Dictionary<string,object>{{"category",Categories[c]},
          {"elapsedStopwatchTicks",a.ElapsedTicks},{"maxElapsedStopwatchTicks",a.MaxElapsedTicks},
          {"sampleCount",a.Count},{"scope",Scopes[s]},{"workUnits",a.WorkUnits}});
      }
      var observation=new Dictionary<string,object>();
      observation["aggregation"]="nested-overlapping";
      observation["candidateMaterializationInstrumented"]=true;
      observation["containerMaterializationObserved"]=HasSamples(snapshot,0);
      observation["httpDownloadLoopInstrumented"]=false;
      observation["local99simContainerInstrumented"]=true;
      observation["pretransactionPayloadTransferInstrumented"]=false;
      observation["totalsAreAdditive"]=false;
      observation["unitSemantics"]="category-specific; file-identity-sha is mixed bytes/calls";
      var root=new Dictionary<string,object>{{"aggregates",aggregateList},
        {"durationStopwatchTicks",Math.Max(0L,endedAtTicks-startedAtTimestamp)},
        {"endedAtUtc",DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture)},
        {"failureMessage",success?"":Limit(failureMessage,1024)},
        {"internalDiagnosticBuildId",diagnosticBuildId},{"observationScope",observation},
        {"outcome",success?"success":"failure"},{"recordKind","installer_performance_diagnostics"},
        {"sampleCount",sampleSnapshot},{"schemaVersion",1},{"startedAtUtc",startedAtUtc},
        {"stopwatchFrequency",Stopwatch.Frequency},{"unclassifiedSampleCount",unclassifiedSnapshot}};
      string text=GenerationJson.Canonical(root);
      if(Encoding.UTF8.GetByteCount(text)>MaxReportBytes)
        throw new InvalidDataException("PERFORMANCE_DIAGNOSTICS_REPORT_TOO_LARGE");
      outputAuthority.PublishCanonicalText(text);
      result="";
    }
    catch(Exception ex)
    {
      // Only the exception type name goes into the result, not its message.
      result="PERFORMANCE_DIAGNOSTICS_REPORT_WRITE_FAILED:"+ex.GetType().Name;
    }
    finally
    {
      lock(sync)
      {
        // Runs whether publishing succeeded or failed, so completed is set even when an exception
        // occurred.
        completionError=result;completed=true;publishing=false;Monitor.PulseAll(sync);
      }
    }
    return result;
  }
  private void Record(string scope,string category,long elapsedStopwatchTicks,long workUnits)
  {
    // The lookup runs outside the lock because Scopes and Categories never change.
    int s=IndexOf(Scopes,scope),c=IndexOf(Categories,category);
    lock(sync)
    {
      if(publishing||completed) return;
      sampleCount=SaturatingAdd(sampleCount,1);
      // Unknown names still raise sampleCount, so sampleCount equals the sum of the cell counts
      // plus unclassifiedSampleCount until either counter saturates.
      if(s<0||c<0){unclassifiedSampleCount=SaturatingAdd(unclassifiedSampleCount,1);return;}
      Aggregate a=aggregates[s,c];
      a.Count=SaturatingAdd(a.Count,1);
      // Negative elapsed values and work units count as 0.
      a.ElapsedTicks=SaturatingAdd(a.ElapsedTicks,Math.Max(0L,elapsedStopwatchTicks));
      a.MaxElapsedTicks=Math.Max(a.MaxElapsedTicks,Math.Max(0L,elapsedStopwatchTicks));
      a.WorkUnits=SaturatingAdd(a.WorkUnits,Math.Max(0L,workUnits));
      aggregates[s,c]=a;
    }
  }
  private static int IndexOf(string[] values,string wanted)
  { for(int i=0;i<values.Length;i++) if(string.Equals(values[i],wanted,StringComparison.Ordinal)) return i; return -1; }
  private static bool HasSamples(Aggregate[,] values,int scopeIndex)
  { for(int c=0;c<Categories.Length;c++) if(values[scopeIndex,c].Count>0) return true; return false; }
  private static long SaturatingAdd(long left,long right)
  {
    // Adds by capping at long.MaxValue, for example long.MaxValue-1 plus 5 gives long.MaxValue; a
    // right value of zero or less returns left unchanged.
    if(right<=0)return left; if(left<=long.MaxValue-right)return left+right;return long.MaxValue;
  }
  private static string Limit(string value,int maximum)
  { string v=value??""; return v.Length>maximum?v.Substring(0,maximum):v; }
}
