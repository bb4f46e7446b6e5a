/*
 * Computes and enforces UTF-16 path-length budgets for zip payload packages, so that every install
 * stage stays within classic Win32 path limits. A schema 3 manifest declares a budget for each
 * package. ValidateSchema3 checks that budget's shape and consistency and attaches it to the
 * package. ValidateHydratedInstallRoot then places the declared longest member into each stage's
 * directory layout under the chosen root. The Measure and Require methods recompute the budget
 * from the real archive and demand an exact match. Entry names pass through NormalizeMember and
 * RegisterPath, which reject unsafe, device-named, duplicate, or case- and type-conflicting paths.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ZipFile = System.IO.Compression.ZipFile;
using ZipArchive = System.IO.Compression.ZipArchive;
using ZipArchiveMode = System.IO.Compression.ZipArchiveMode;
using ZipArchiveEntry = System.IO.Compression.ZipArchiveEntry;
using CompressionLevel = System.IO.Compression.CompressionLevel;

using Button = System.Windows.Forms.Button;
using TextBox = System.Windows.Forms.TextBox;

[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "The path roles form one independent invariant grammar.")]
[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "The bounded path-budget helper aggregates manifest, staging, observer, and tombstone roles.")]
[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Path measurement preserves one typed manifest failure for new and unreadable package records.")]
internal static class PayloadPathBudget {
  /// <summary>
  /// Identifier that a manifest's pathBudget.algorithm must equal under ordinal comparison;
  /// anything else stops ValidateSchema3 before any package is examined.
  /// </summary>
  public const string Algorithm = "win32-relative-utf16-v1";
  public const string Schema3InstallerFloor = "0.1.0.1";
  /// <summary>
  /// All limits are counted in UTF-16 code units, which is what string.Length measures throughout
  /// this class. This one caps a full file path.
  /// </summary>
  public const int MaxWin32PathUtf16 = 259;
  /// <summary>
  /// Cap on a directory path, checked by ValidateDirectoryBudget against a base directory plus the
  /// longest member parent.
  /// </summary>
  public const int MaxWin32DirectoryUtf16 = 247;
  public const int MaxWin32ComponentUtf16 = 255;
  /// <summary>
  /// Width of the attempt-id segments used to build layout paths; only their length enters the
  /// measurements.
  /// </summary>
  const int AttemptIdUtf16 = 32;
  const string GenerationId = "sha256-0000000000000000000000000000000000000000000000000000000000000000";
  /// <summary>
  /// Appended to each non-directory .dll member when computing staged lengths. It is also forbidden
  /// as the ending of any archive component, so a real entry can never collide with a staged name.
  /// </summary>
  const string HistoricalDllPathBudgetSuffix = ".99part";

  /// <summary>
  /// Runtime packages always unpack to "runtime" whatever unpackTo says; any other kind goes
  /// through GenerationPath.Relative, whose failures propagate to the caller.
  /// </summary>
  public static string CanonicalUnpackTo(PackageInfo package) {
    if (package == null) throw new InvalidDataException("PACKAGE_REQUIRED");
    if ((package.kind ?? "").Trim().ToLowerInvariant() == "runtime") return "runtime";
    return GenerationPath.Relative(package.unpackTo);
  }

  /// <summary>
  /// Appends error codes rather than throwing, so one pass reports every problem. Each error code
  /// is a prefix plus the canonical package id. On success each manifest package gets its budget
  /// attached.
  /// </summary>
  public static void ValidateSchema3(InstallerManifest manifest, List<string> errors) {
    if (manifest.pathBudget == null) { errors.Add("pathBudget_missing:schema3"); return; }
    if (!string.Equals(manifest.pathBudget.algorithm, Algorithm,
          StringComparison.Ordinal)) {
      errors.Add("pathBudget_algorithm_unsupported:" +
        (manifest.pathBudget.algorithm ?? "(missing)"));
      return;
    }
    if (manifest.pathBudget.packages == null) {
      errors.Add("pathBudget_packages_missing");
      return;
    }
    // Keyed case-insensitively, so ids differing only in case count as duplicates. Only the first
    // occurrence is kept.
    var manifestPackages = new Dictionary<string, PackageInfo>(
      StringComparer.OrdinalIgnoreCase);
    foreach (var p in manifest.GetPackages()) {
      var raw = p.id ?? "";
      var id = GenerationPackageSet.CanonicalId(raw);
      if (!string.Equals(
            raw, id, StringComparison.Ordinal))
        errors.Add("pathBudget_manifest_package_id_noncanonical:" +
          (id.Length == 0 ? "(missing)" : id));
      if (id.Length > 0 && !IsSafePackageIdComponent(id))
        errors.Add(
          "pathBudget_manifest_package_id_component_invalid:" + id);
      // An empty id and a repeated id both produce the same error code. An id that is only
      // noncanonical is still registered under its canonical form.
      if (id.Length == 0 || manifestPackages.ContainsKey(id))
        errors.Add("pathBudget_manifest_package_id_invalid:" +
          (id.Length == 0 ? "(missing)" : id));
      else manifestPackages.Add(id, p);
    }
    var budgetedPackages = new Dictionary<string, PackagePathBudgetInfo>(
      StringComparer.OrdinalIgnoreCase);
    // A null entry in the budget list is treated as an empty id and is reported as missing.
    foreach (var p in manifest.pathBudget.packages) {
      var raw = p != null ? p.id ?? "" : "";
      var id = GenerationPackageSet.CanonicalId(raw);
      if (!string.Equals(
            raw, id, StringComparison.Ordinal))
        errors.Add("pathBudget_package_id_noncanonical:" +
          (id.Length == 0 ? "(missing)" : id));
      if (id.Length == 0) {
        errors.Add("pathBudget_package_id_missing");
        continue;
      }
      if (budgetedPackages.ContainsKey(id)) {
        errors.Add("pathBudget_package_duplicate:" + id);
        continue;
      }
      budgetedPackages.Add(id, p);
      // A budget entry with no matching manifest package is reported but kept, so it still counts
      // as a duplicate for later entries.
      if (!manifestPackages.ContainsKey(id))
        errors.Add("pathBudget_package_unknown:" + id);
    }

    // The reverse check: every manifest package needs a budget entry.
    foreach (var item in manifestPackages) {
      var id = item.Key;
      var package = item.Value;
      PackagePathBudgetInfo budget;
      if (!budgetedPackages.TryGetValue(id, out budget)) {
        errors.Add("pathBudget_package_missing:" + id);
        continue;
      }
      // The manifest's exact holder is the authenticated budget.
      package.pathBudget = budget;
      if (!string.Equals((package.extract ?? "").Trim(), "zip",
            StringComparison.OrdinalIgnoreCase))
        errors.Add("pathBudget_package_extract_unsupported:" + id);
      string unpackTo;
      try { unpackTo = CanonicalUnpackTo(package); }
      catch {
        errors.Add("pathBudget_unpack_invalid:" + id);
        continue;
      }
      // A runtime package must also spell its unpackTo as "runtime" itself; the canonical value
      // alone would hide a different declared path.
      if (string.Equals((package.kind ?? "").Trim(), "runtime",
            StringComparison.OrdinalIgnoreCase)) {
        string runtimeUnpack = "";
        try { runtimeUnpack = GenerationPath.Relative(package.unpackTo); } catch {}
        if (!string.Equals(runtimeUnpack, "runtime", StringComparison.OrdinalIgnoreCase))
          errors.Add("pathBudget_unpack_noncanonical:" + id + ":runtime");
      }
      if (!budget.unpackToUtf16.HasValue)
        errors.Add("pathBudget_field_missing:" + id + ":unpackToUtf16");
      if (!budget.maxMemberUtf16.HasValue)
        errors.Add("pathBudget_field_missing:" + id + ":maxMemberUtf16");
      if (!budget.maxStagedMemberUtf16.HasValue)
        errors.Add("pathBudget_field_missing:" + id + ":maxStagedMemberUtf16");
      if (!budget.maxMemberParentUtf16.HasValue)
        errors.Add("pathBudget_field_missing:" + id + ":maxMemberParentUtf16");
      if (!budget.maxComponentUtf16.HasValue)
        errors.Add("pathBudget_field_missing:" + id + ":maxComponentUtf16");
      if (string.IsNullOrWhiteSpace(budget.longestNormalizedMember))
        errors.Add("pathBudget_field_missing:" + id + ":longestNormalizedMember");
      if (string.IsNullOrWhiteSpace(
          budget.longestStagedNormalizedMember))
        errors.Add("pathBudget_field_missing:" +
          id + ":longestStagedNormalizedMember");
      // Missing fields were reported above. The consistency check below needs every value, so the
      // package is skipped instead of reading a null value.
      if (!budget.unpackToUtf16.HasValue
          || !budget.maxMemberUtf16.HasValue
          || !budget.maxStagedMemberUtf16.HasValue
          || !budget.maxMemberParentUtf16.HasValue
          || !budget.maxComponentUtf16.HasValue) continue;
      if (string.IsNullOrWhiteSpace(
          budget.longestNormalizedMember) || string.IsNullOrWhiteSpace(
          budget.longestStagedNormalizedMember)) continue;

      string normalized;
      string staged;
      bool directory;
      try {
        // Both declared names must survive the same normalization applied to real archive entries,
        // or the package is reported invalid.
        normalized = NormalizeMember(
          budget.longestNormalizedMember, out directory);
        staged = NormalizeDeclaredStagedMember(
          budget.longestStagedNormalizedMember);
      } catch {
        errors.Add("pathBudget_longest_member_invalid:" + id);
        continue;
      }
      // Example: for a longest member "lib/x.dll", maxMemberUtf16 must be 9 and
      // maxStagedMemberUtf16 must be the length of its normalized staged name. Beyond that, the
      // staged length must be at least the member length, the parent length must lie within
      // 0..maxMember, and the component length must lie within 1..maxStaged.
      if (budget.unpackToUtf16.Value != unpackTo.Length
          || budget.maxMemberUtf16.Value != normalized.Length
          || budget.maxStagedMemberUtf16.Value != staged.Length
          || budget.maxMemberUtf16.Value <= 0
          || budget.maxStagedMemberUtf16.Value < budget.maxMemberUtf16.Value
          || budget.maxMemberParentUtf16.Value < 0
          || budget.maxMemberParentUtf16.Value > budget.maxMemberUtf16.Value
          || budget.maxComponentUtf16.Value <= 0
          || budget.maxComponentUtf16.Value > budget.maxStagedMemberUtf16.Value)
        errors.Add("pathBudget_declared_inconsistent:" + id);
    }
  }

  /// <summary>
  /// Returns an error code or null. Volume roots and unresolvable roots are rejected for every
  /// schema, but per-package budgets are checked only for schema 3 manifests.
  /// </summary>
  public static string ValidateInstallRoot(string installRoot,
      InstallerManifest manifest) {
    var selection = ValidateInstallRootSelection(installRoot);
    if (selection != null) return selection;
    string root;
    try { root = CanonicalInstallRoot(installRoot); }
    catch { return "INSTALL_PATH_BUDGET_ROOT_INVALID"; }
    if (manifest == null || manifest.schemaVersion != 3) return null;
    return ValidateHydratedInstallRoot(root, manifest.GetPackages());
  }

  /// <summary>
  /// Requires that budgets were attached already, for example by ValidateSchema3. A missing list or
  /// field throws rather than returning a code, which keeps hydration failures apart from
  /// over-budget roots. The first stage that exceeds a limit decides the returned code.
  /// </summary>
  public static string ValidateHydratedInstallRoot(
      string installRoot, List<PackageInfo> packages) {
    var selection = ValidateInstallRootSelection(installRoot);
    if (selection != null) return selection;
    string root;
    try { root = CanonicalInstallRoot(installRoot); }
    catch { return "INSTALL_PATH_BUDGET_ROOT_INVALID"; }
    if (packages == null) throw new InvalidDataException(
      "PAYLOAD_PATH_BUDGET_NOT_HYDRATED");
    foreach (var package in packages) {
      // Throws for a noncanonical id rather than reporting it, since the id becomes the extract
      // directory name below.
      var id = GenerationPackageSet.RequireCanonicalId(package.id);
      var budget = package.pathBudget;
      if (budget == null || !budget.unpackToUtf16.HasValue
          || !budget.maxMemberUtf16.HasValue
          || !budget.maxStagedMemberUtf16.HasValue
          || !budget.maxMemberParentUtf16.HasValue
          || !budget.maxComponentUtf16.HasValue)
        throw new InvalidDataException(
          "PAYLOAD_PATH_BUDGET_NOT_HYDRATED:" + id);
      var unpackTo = CanonicalUnpackTo(package);
      // Manifest budgets use forward slashes; the layout paths are measured with Windows
      // separators.
      var generationRelative = budget.longestNormalizedMember
        .Replace('/', '\\');
      var stagedRelative = budget.longestStagedNormalizedMember
        .Replace('/', '\\');
      // The widest single component may come from the archive, from an unpackTo segment, or from
      // the package id used as the extract directory, so all three are compared against 255.
      var declaredComponent = Math.Max(budget.maxComponentUtf16.Value,
        unpackTo.Split('\\').Max(part => part.Length));
      declaredComponent = Math.Max(declaredComponent, id.Length);
      if (declaredComponent > MaxWin32ComponentUtf16)
        return "INSTALL_PATH_BUDGET_EXCEEDED:component:" +
          declaredComponent + ":" + MaxWin32ComponentUtf16;

      // Final published location: root\versions\<generation>\<unpackTo>\<longest member>.
      int stagePathLength = Path.Combine(root, "versions", GenerationId,
        unpackTo, generationRelative).Length;
      if (stagePathLength > MaxWin32PathUtf16)
        return "INSTALL_PATH_BUDGET_EXCEEDED:final:" +
          stagePathLength + ":" + MaxWin32PathUtf16;
      // The directory check adds the longest member parent to the base. Example: a base of 120
      // units plus a parent of 40 gives 120 + 1 + 40 = 161, which is then compared with 247.
      var finalAggregate = ValidateDirectoryBudget("final", Path.Combine(
        root, "versions", GenerationId, unpackTo),
        budget.maxMemberParentUtf16.Value);
      if (finalAggregate != null) return finalAggregate;
      string zeroAttempt = new string('0', AttemptIdUtf16);
      string zeroStaging = ".creating-" + zeroAttempt + "-" + zeroAttempt;
      // Building stage inside transaction staging, using the same longest member as the final
      // layout.
      stagePathLength = Path.Combine(root, "install", "transaction-staging",
        zeroStaging, "candidate.tmp", "b", unpackTo, generationRelative).Length;
      if (stagePathLength > MaxWin32PathUtf16)
        return "INSTALL_PATH_BUDGET_EXCEEDED:building:" +
          stagePathLength + ":" + MaxWin32PathUtf16;
      var buildingAggregate = ValidateDirectoryBudget("building", Path.Combine(
        root, "install", "transaction-staging", zeroStaging,
        "candidate.tmp", "b", unpackTo), budget.maxMemberParentUtf16.Value);
      if (buildingAggregate != null) return buildingAggregate;
      // Sealed candidate layout under the transactions directory.
      stagePathLength = Path.Combine(root, "install", "transactions", zeroAttempt,
        "candidate.tmp", "s", unpackTo, generationRelative).Length;
      if (stagePathLength > MaxWin32PathUtf16)
        return "INSTALL_PATH_BUDGET_EXCEEDED:sealed:" +
          stagePathLength + ":" + MaxWin32PathUtf16;
      var sealedAggregate = ValidateDirectoryBudget("sealed", Path.Combine(
        root, "install", "transactions", zeroAttempt,
        "candidate.tmp", "s", unpackTo), budget.maxMemberParentUtf16.Value);
      if (sealedAggregate != null) return sealedAggregate;
      // Extraction uses the staged name, which includes the .dll suffix, under a directory named
      // by the package id rather than by unpackTo.
      stagePathLength = Path.Combine(root, "install", "transactions", zeroAttempt,
        "extract", id, stagedRelative).Length;
      if (stagePathLength > MaxWin32PathUtf16)
        return "INSTALL_PATH_BUDGET_EXCEEDED:extract:" +
          stagePathLength + ":" + MaxWin32PathUtf16;
      var extractAggregate = ValidateDirectoryBudget("extract", Path.Combine(
        root, "install", "transactions", zeroAttempt, "extract", id),
        budget.maxMemberParentUtf16.Value);
      if (extractAggregate != null) return extractAggregate;
    }
    // Fixed bookkeeping files are checked once, after all packages, since they do not depend on
    // any package.
    var fixedLayout = ValidateFixedLayoutPaths(root);
    if (fixedLayout != null) return fixedLayout;
    return null;
  }

  /// <summary>
  /// A volume root keeps its separator (for example "C:\"), because trimming it would give a
  /// drive-relative form. Any other path loses its trailing separators. GetFullPath exceptions
  /// propagate, and callers map them to INSTALL_PATH_BUDGET_ROOT_INVALID.
  /// </summary>
  public static string CanonicalInstallRoot(string installRoot) {
    var canonical = Path.GetFullPath(installRoot);
    var root = Path.GetPathRoot(canonical);
    if (!string.IsNullOrEmpty(root) && string.Equals(
          canonical.TrimEnd('\\', '/'),
          root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
      return root;
    return canonical.TrimEnd('\\', '/');
  }

  /// <summary>
  /// Installing directly at a volume root is refused. Null means the selection is acceptable.
  /// </summary>
  public static string ValidateInstallRootSelection(string installRoot) {
    string canonical;
    try { canonical = CanonicalInstallRoot(installRoot); }
    catch { return "INSTALL_PATH_BUDGET_ROOT_INVALID"; }
    var root = Path.GetPathRoot(canonical);
    if (!string.IsNullOrEmpty(root) && string.Equals(
          canonical.TrimEnd('\\', '/'),
          root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
      return "INSTALL_ROOT_VOLUME_ROOT_FORBIDDEN";
    return null;
  }

  public static PackagePathBudgetInfo MeasureArchive(ZipArchive zip) {
    return MeasureArchive(zip, null);
  }

  /// <summary>
  /// When diagnostics are off, it measures directly. Otherwise it times the scan and records the
  /// entry count. A failure while counting leaves the count at zero instead of failing the
  /// measurement.
  /// </summary>
  public static PackagePathBudgetInfo MeasureArchive(ZipArchive zip,
      Action<string> observer) {
    var performance = InstallerPerformanceDiagnostics.Snapshot();
    if (performance == null) return MeasureArchiveCore(zip, observer);
    long entries = 0; try { if (zip != null) entries = zip.Entries.Count; }
    catch {}
    long started = InstallerPerformanceDiagnostics.Start(performance);
    try { return MeasureArchiveCore(zip, observer); }
    finally { InstallerPerformanceDiagnostics.Record(performance,
      "pretransaction-verification", "zip-preflight", started, entries); }
  }

  /// <summary>
  /// One pass over the entries keeps the longest member and longest staged name. Ties on length go
  /// to the ordinally smaller string, so the chosen name does not depend on entry order. It also
  /// tracks the widest parent directory and the widest component.
  /// </summary>
  private static PackagePathBudgetInfo MeasureArchiveCore(ZipArchive zip,
      Action<string> observer) {
    if (zip == null) throw new ArgumentNullException("zip");
    int maxMember = -1; int maxStaged = -1; int parent = 0; int component = 0;
    string member = ""; string staged = "";
    var nodes = new Dictionary<string, PathNode>(StringComparer.OrdinalIgnoreCase);
    foreach (var entry in zip.Entries) {
      if (observer != null) observer("pretransaction-zip-scan");
      // Normalization and registration throw on the first unsafe or conflicting entry, so a bad
      // archive yields no budget at all.
      bool directory; var relative = NormalizeMember(entry.FullName, out directory);
      RegisterPath(nodes, relative, directory);
      var stagedPath = !directory && relative.EndsWith(".dll",
        StringComparison.OrdinalIgnoreCase)
        ? relative + HistoricalDllPathBudgetSuffix : relative;
      // Example: the file entry "lib/x.dll" normalizes to "lib\x.dll", which is 9 units. Its
      // parent is 3 ("lib") and its staged name is "lib\x.dll.99part", 16 units. Its widest
      // component is "x.dll.99part", 12 units. A directory entry counts its whole length as its
      // parent length.
      int idx = relative.LastIndexOf('\\');
      int parentLen = directory ? relative.Length : (idx < 0 ? 0 : idx);
      int componentLen = stagedPath.Split('\\').Max(x => x.Length);
      if (relative.Length > maxMember || (relative.Length == maxMember &&
          string.CompareOrdinal(relative, member) < 0)) {
        maxMember = relative.Length; member = relative;
      }
      if (stagedPath.Length > maxStaged || (stagedPath.Length == maxStaged &&
          string.CompareOrdinal(stagedPath, staged) < 0)) {
        maxStaged = stagedPath.Length; staged = stagedPath;
      }
      parent = Math.Max(parent, parentLen);
      component = Math.Max(component, componentLen);
    }
    // An archive with no entries leaves maxMember at -1 and is rejected.
    if (maxMember < 0) throw new InvalidDataException("PAYLOAD_PATH_BUDGET_EMPTY_ARCHIVE");
    return new PackagePathBudgetInfo { maxMemberUtf16 = maxMember,
      maxStagedMemberUtf16 = maxStaged,
      maxMemberParentUtf16 = parent, maxComponentUtf16 = component,
      longestNormalizedMember = member.Replace('\\', '/'),
      longestStagedNormalizedMember = staged.Replace('\\', '/') };
  }

  /// <summary>
  /// Compares every field except unpackToUtf16, because a bare zip carries no unpack path. The
  /// overload taking two budgets also checks that field.
  /// </summary>
  public static void RequireArchiveMatches(
      PackageInfo package, ZipArchive zip) {
    if (package == null || package.pathBudget == null)
      throw new InvalidDataException("PAYLOAD_PATH_BUDGET_MISMATCH");
    var measured = MeasureArchive(zip);
    var declared = package.pathBudget;
    if (!declared.maxMemberUtf16.HasValue ||
        !declared.maxMemberParentUtf16.HasValue ||
        !declared.maxStagedMemberUtf16.HasValue ||
        !declared.maxComponentUtf16.HasValue ||
        declared.maxMemberUtf16.Value != measured.maxMemberUtf16.Value ||
        declared.maxStagedMemberUtf16.Value !=
          measured.maxStagedMemberUtf16.Value ||
        declared.maxMemberParentUtf16.Value !=
          measured.maxMemberParentUtf16.Value ||
        declared.maxComponentUtf16.Value !=
        measured.maxComponentUtf16.Value ||
        !string.Equals(declared.longestNormalizedMember,
          measured.longestNormalizedMember, StringComparison.Ordinal) ||
        !string.Equals(declared.longestStagedNormalizedMember,
          measured.longestStagedNormalizedMember, StringComparison.Ordinal))
      throw new InvalidDataException("PAYLOAD_PATH_BUDGET_MISMATCH");
  }

  public static void RequireShaAndArchiveMatch(PackageInfo package,
      string archivePath) {
    RequireShaAndArchiveMatch(package, archivePath, null);
  }

  /// <summary>
  /// A package without a budget is not rejected here: measurement still runs in full before the
  /// comparison throws PAYLOAD_PATH_BUDGET_MISMATCH.
  /// </summary>
  public static void RequireShaAndArchiveMatch(PackageInfo package,
      string archivePath, Action<string> observer) {
    var declared = package == null ? null : package.pathBudget;
    var measured = MeasureShaAuthorizedArchive(
      package, archivePath, observer);
    RequireArchiveMatches(declared, measured);
  }

  public static PackagePathBudgetInfo MeasureShaAuthorizedArchive(
      PackageInfo package, string archivePath) {
    return MeasureShaAuthorizedArchive(package, archivePath, null);
  }

  /// <summary>
  /// When diagnostics are on, it times the whole hash-and-measure window and records the file size.
  /// A failure reading the size leaves it at zero.
  /// </summary>
  public static PackagePathBudgetInfo MeasureShaAuthorizedArchive(
      PackageInfo package, string archivePath, Action<string> observer) {
    var performance = InstallerPerformanceDiagnostics.Snapshot();
    if (performance == null)
      return MeasureShaAuthorizedArchiveCore(package, archivePath, observer);
    long bytes = 0;
    try {
      if (!string.IsNullOrEmpty(archivePath) && File.Exists(archivePath))
        bytes = new FileInfo(archivePath).Length;
    } catch {}
    long started = InstallerPerformanceDiagnostics.Start(performance);
    try {
      return MeasureShaAuthorizedArchiveCore(package, archivePath, observer);
    } finally {
      InstallerPerformanceDiagnostics.Record(performance,
        "pretransaction-verification", "measurement-window", started, bytes);
    }
  }

  private static PackagePathBudgetInfo MeasureShaAuthorizedArchiveCore(
      PackageInfo package, string archivePath, Action<string> observer) {
    if (package == null) throw new ArgumentNullException("package");
    var expected = (package.sha256 ?? "").Trim();
    // FileShare.Read refuses other writers while the stream is open, so the hashed and measured
    // bytes come from one open handle.
    using (var archive = new FileStream(archivePath, FileMode.Open,
        FileAccess.Read, FileShare.Read)) {
      // Snapshot before the first archive byte is consumed. A commitment must
      // never name the object inspected at a later file-system guess.
      GenerationPath.RequireNoReparseExistingPath(archivePath);
      var identity = GenerationFileIdentity.CaptureImmutableFile(
        archivePath, "pretransaction-verification");
      var observed = GenerationHash.Stream(archive, observer,
        "pretransaction-archive-hash");
      // If the whole-file hash differs, the archive can still pass through the package's file
      // manifest verifier. Only when both fail is the archive rejected.
      if (!string.Equals(observed, expected, StringComparison.OrdinalIgnoreCase)
          && !ArchiveFileManifestVerifier.VerifyZipStream(archive, expected,
            package.fileManifestBytes, package.fileManifestSha256, observer))
        throw new InvalidDataException("ZIP_ARCHIVE_SHA256_MISMATCH");
      var measured = MeasureAuthenticatedArchive(package, archive, observer);
      // A second identity capture after measurement catches a file that was replaced or changed
      // while it was being read.
      var after = GenerationFileIdentity.CaptureImmutableFile(
        archivePath, "pretransaction-verification");
      if (!string.Equals(identity, after, StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("ZIP_ARCHIVE_IDENTITY_CHANGED");
      return measured;
    }
  }

  /// <summary>
  /// The stream is rewound before and after, and the ZipArchive leaves it open, so the caller keeps
  /// ownership and can read it again. The id and unpack length come from the package, not from the
  /// archive.
  /// </summary>
  private static PackagePathBudgetInfo MeasureAuthenticatedArchive(
      PackageInfo package, Stream archive, Action<string> observer) {
    archive.Position = 0;
    PackagePathBudgetInfo measured;
    using (var zip = new ZipArchive(archive, ZipArchiveMode.Read, true))
      measured = MeasureArchive(zip, observer);
    archive.Position = 0;
    measured.id = GenerationPackageSet.RequireCanonicalId(package.id);
    measured.unpackToUtf16 = CanonicalUnpackTo(package).Length;
    return measured;
  }

  /// <summary>
  /// With a declared budget required, the measurement must match it exactly. Otherwise the measured
  /// budget becomes the package's budget.
  /// </summary>
  internal static void VerifyTransferredArchivePathBudget(PackageInfo package,
      Stream archive, bool requireDeclaredBudget, Action<string> observer) {
    var measured = MeasureAuthenticatedArchive(package, archive, observer);
    if (requireDeclaredBudget) RequireArchiveMatches(package.pathBudget, measured);
    else package.pathBudget = measured;
  }

  static void RequireArchiveMatches(
      PackagePathBudgetInfo expected, PackagePathBudgetInfo actual) {
    if (expected == null || actual == null || !expected.unpackToUtf16.HasValue
        || expected.unpackToUtf16.Value != actual.unpackToUtf16.Value
        || !expected.maxMemberUtf16.HasValue
        || !expected.maxMemberParentUtf16.HasValue
        || !expected.maxStagedMemberUtf16.HasValue
        || !expected.maxComponentUtf16.HasValue
        || expected.maxMemberUtf16.Value != actual.maxMemberUtf16.Value
        || expected.maxStagedMemberUtf16.Value !=
          actual.maxStagedMemberUtf16.Value
        || expected.maxMemberParentUtf16.Value !=
          actual.maxMemberParentUtf16.Value
        || expected.maxComponentUtf16.Value != actual.maxComponentUtf16.Value
        || !string.Equals(expected.longestNormalizedMember,
          actual.longestNormalizedMember, StringComparison.Ordinal)
        || !string.Equals(expected.longestStagedNormalizedMember,
          actual.longestStagedNormalizedMember, StringComparison.Ordinal))
      throw new InvalidDataException("PAYLOAD_PATH_BUDGET_MISMATCH");
  }

  /// <summary>
  /// An id must fit in one component, already be canonical, and pass the generic component safety
  /// check.
  /// </summary>
  static bool IsSafePackageIdComponent(string id) {
    return id.Length <= MaxWin32ComponentUtf16
      && string.Equals(id, GenerationPackageSet.CanonicalId(id),
        StringComparison.Ordinal)
      && GenerationPath.IsSafeComponent(id);
  }

  /// <summary>
  /// Eight hex digits with zero padding give a fixed-width name. Example: index 10 gives
  /// "payload-0000000a.pkg", and int.MaxValue gives "payload-7fffffff.pkg", the widest possible
  /// name.
  /// </summary>
  public static string TransactionArchiveFileName(int packageIndex) {
    if (packageIndex < 0) throw new ArgumentOutOfRangeException(
      "packageIndex");
    return "payload-" + packageIndex.ToString(
      "x8", System.Globalization.CultureInfo.InvariantCulture) + ".pkg";
  }

  /// <summary>
  /// A relative length of zero checks the base directory alone; otherwise a separator and the
  /// relative part are added before comparing with 247.
  /// </summary>
  static string ValidateDirectoryBudget(string stage, string baseDirectory,
      int relativeDirectoryUtf16) {
    int absolute = baseDirectory.Length;
    if (relativeDirectoryUtf16 > 0) absolute += 1 + relativeDirectoryUtf16;
    if (absolute > MaxWin32DirectoryUtf16)
      return "INSTALL_PATH_BUDGET_EXCEEDED:" + stage + "-directory:" +
        absolute + ":" + MaxWin32DirectoryUtf16;
    return null;
  }

  /// <summary>
  /// Each of these six layout paths has a length fixed by the root, so both the file path and its
  /// parent directory are checked. The names array must stay index-aligned with the paths array.
  /// </summary>
  static string ValidateFixedLayoutPaths(string root) {
    string attempt = new string('0', AttemptIdUtf16);
    string staging = ".creating-" + attempt + "-" + attempt;
    string[] names = new[] { "private-publish", "rollback", "admission",
      "transition", "attempt-staging", "transaction-download" };
    string[] paths = new[] {
      Path.Combine(root, "install", "transactions", attempt, "private-staging",
        ".publish-" + new string('0', AttemptIdUtf16)),
      Path.Combine(root, "install", "rollback", "sha256-" +
        "0000000000000000000000000000000000000000000000000000000000000000.json"),
      Path.Combine(root, "versions", GenerationId, "generation-manifest.json"),
      Path.Combine(root, "install", "transactions", attempt, "transitions",
        "000000-RECOVERY_COORDINATOR_CREATE_INTENT.json.pending-" +
        new string('0', AttemptIdUtf16)),
      Path.Combine(root, "install", "transaction-staging", staging,
        "transitions", "000001-PREPARING.json.pending-" + attempt),
      Path.Combine(root, "install", "transactions", attempt, "downloads",
        TransactionArchiveFileName(int.MaxValue)) };
    for (int i = 0; i < paths.Length; i++) {
      if (paths[i].Length > MaxWin32PathUtf16)
        return "INSTALL_PATH_BUDGET_EXCEEDED:" + names[i] + ":" +
          paths[i].Length + ":" + MaxWin32PathUtf16;
      var aggregate = ValidateDirectoryBudget(names[i],
        Path.GetDirectoryName(paths[i]), 0);
      if (aggregate != null) return aggregate;
    }
    return null;
  }

  /// <summary>
  /// Accepts a declared staged name ending in ".dll" plus the suffix by normalizing the base
  /// without the suffix, since NormalizeMember rejects that ending. Example: "lib/x.dll.99part"
  /// gives "lib\x.dll.99part". "lib/x.txt.99part" falls through and is rejected.
  /// </summary>
  static string NormalizeDeclaredStagedMember(string value) {
    var normalized = (value ?? "").Replace('/', '\\');
    if (normalized.EndsWith(".dll" + HistoricalDllPathBudgetSuffix,
        StringComparison.OrdinalIgnoreCase)) {
      var baseName = normalized.Substring(
        0, normalized.Length - HistoricalDllPathBudgetSuffix.Length);
      bool directory;
      baseName = NormalizeMember(baseName, out directory);
      if (directory || !baseName.EndsWith(".dll",
          StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("PAYLOAD_STAGED_PATH_INVALID");
      return baseName + HistoricalDllPathBudgetSuffix;
    }
    bool legacyDirectory;
    return NormalizeMember(normalized, out legacyDirectory);
  }

  /// <summary>
  /// A single trailing separator marks a directory and is removed. A second one (for example "a//")
  /// leaves a trailing backslash and is rejected, as are empty, rooted or leading-separator names.
  /// The result always uses backslashes.
  /// </summary>
  public static string NormalizeMember(string value, out bool isDirectory) {
    string raw = value ?? "";
    isDirectory = raw.EndsWith("/", StringComparison.Ordinal)
      || raw.EndsWith("\\", StringComparison.Ordinal);
    string normalized = raw.Replace('/', '\\');
    if (isDirectory) normalized = normalized.Substring(0, normalized.Length - 1);
    if (normalized.Length == 0 || Path.IsPathRooted(normalized)
        || normalized[0] == '\\' || normalized[normalized.Length - 1] == '\\')
      throw new InvalidDataException("ZIP_PATH_INVALID:" + raw);
    string[] parts = normalized.Split('\\');
    foreach (string part in parts) {
      // Rejects empty, "." and ".." segments, padded or dot- and space-terminated names, colons
      // (which would address alternate streams) and invalid file-name characters.
      if (part.Length == 0 || part == "." || part == ".."
          || !string.Equals(part, part.Trim(), StringComparison.Ordinal)
          || part.EndsWith(".", StringComparison.Ordinal)
          || part.EndsWith(" ", StringComparison.Ordinal)
          || part.IndexOf(':') >= 0
          || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        throw new InvalidDataException("ZIP_PATH_COMPONENT_INVALID:" + raw);
      if (IsDosDeviceName(part)) throw new InvalidDataException(
        "ZIP_DOS_DEVICE_FORBIDDEN:" + raw);
      if (part.EndsWith(HistoricalDllPathBudgetSuffix,
          StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException(
          "ZIP_NATIVE_DEFERRED_SUFFIX_FORBIDDEN:" + raw);
    }
    return string.Join("\\", parts);
  }

  /// <summary>
  /// The base name is everything before the first dot, with trailing spaces and dots trimmed.
  /// Example: "COM1.dll" becomes "COM1", a COM or LPT name followed by a digit from 1 to 9 or a
  /// superscript 1, 2 or 3, so it matches. "COM0" does not match.
  /// </summary>
  static bool IsDosDeviceName(string component) {
    // Windows treats every extension as opaque, so CON.txt is the same
    // legacy CON console device as CON and must share its fate with COM1.dll.
    string name = component;
    int extension = name.IndexOf('.');
    if (extension >= 0) name = name.Substring(0, extension);
    name = name.TrimEnd(' ', '.');
    string upper = name.ToUpperInvariant();
    if (upper == "CON" || upper == "PRN" || upper == "AUX" || upper == "NUL"
        || upper == "CLOCK$" || upper == "CONIN$" || upper == "CONOUT$")
      return true;
    if (upper.Length == 4 && (upper.StartsWith("COM", StringComparison.Ordinal)
        || upper.StartsWith("LPT", StringComparison.Ordinal))) {
      char d = upper[3];
      return (d >= '1' && d <= '9') || d == '\u00B9' || d == '\u00B2'
        || d == '\u00B3';
    }
    return false;
  }

  /// <summary>
  /// One logical path seen in the archive. It records the spelling first seen, whether it is a
  /// directory, and whether an entry named it itself rather than only as a parent.
  /// </summary>
  sealed class PathNode {
    public string Spelling;
    public bool IsDirectory;
    public bool IsExplicit;
  }

  /// <summary>
  /// Registers every prefix of the path case-insensitively. Example: "A/x" followed by "a/y" throws
  /// a case conflict, and a file "a" followed by "a/b" throws a type conflict. An implicit parent
  /// may later appear once as an explicit entry, but the same leaf twice throws a duplicate error.
  /// </summary>
  static void RegisterPath(
      Dictionary<string, PathNode> nodes, string relative,
      bool leafIsDirectory) {
    var parts = relative.Split('\\');
    string prefix = "";
    for (int i = 0; i < parts.Length; i++) {
      prefix = prefix.Length == 0 ? parts[i] : prefix + "\\" + parts[i];
      bool leaf = i == parts.Length - 1;
      bool prefixIsDirectory = !leaf || leafIsDirectory;
      PathNode existing;
      if (nodes.TryGetValue(prefix, out existing)) {
        if (!string.Equals(existing.Spelling, prefix, StringComparison.Ordinal))
          throw new InvalidDataException("ZIP_LOGICAL_CASE_CONFLICT:" + relative);
        if (existing.IsDirectory != prefixIsDirectory)
          throw new InvalidDataException("ZIP_LOGICAL_TYPE_CONFLICT:" + relative);
        if (leaf && existing.IsExplicit)
          throw new InvalidDataException("ZIP_LOGICAL_DUPLICATE:" + relative);
        if (leaf) existing.IsExplicit = true;
      } else {
        nodes[prefix] = new PathNode {
          Spelling = prefix, IsDirectory = prefixIsDirectory, IsExplicit = leaf };
      }
    }
  }
}
