/*
 * Exercises legal containers built by a Python stub script in four ways: local extraction, silent
 * admission by bundle hash, the welcome screen's agreement box and install click, and
 * range-request loading from a local stub HTTP server. Each test instance gets its own GUID-named
 * temp folder, created in the constructor and removed in Dispose. Python and Start find the stubs
 * folder by walking up from the test assembly's directory and capture standard output. Click and
 * Field reach into InstallerForm by reflection and are shared with other test classes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Containers come from stubs/make_container.py; the cloud container is served by
// stubs/container_server.py on 127.0.0.1.
public class LegalContainerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a separate folder.
    /// </summary>
    private readonly string temp = Path.Combine(Path.GetTempPath(), "legal-container-" + Guid.NewGuid().ToString("N"));

    public LegalContainerTests() { Directory.CreateDirectory(temp); }

    /// <summary>
    /// Cleanup errors are swallowed, so a failed delete never replaces the test's own result.
    /// </summary>
    public void Dispose() { try { Directory.Delete(temp, true); } catch { } }

    [Fact]
    public void LocalContainerYieldsInlineManifestAndBothDocuments()
    {
        string container = Path.Combine(temp, "x.alvelor");
        // The stub prints the bundle id, and the trimmed output is later compared with
        // bundle.BundleId.
        string bundleId = Python("make_container.py", container);
        string error;
        LegalBundle bundle;
        // The returned manifest is inline-encoded, and decoding it must give exactly the text of
        // the container's latest.json entry.
        string manifest = InstallerOptions.ExtractManifestFromContainerFile(container, out error, out bundle);

        // An empty error string is the success signal.
        Assert.Equal("", error);
        string json;
        Assert.True(InstallerOptions.TryDecodeInlineManifest(manifest, out json));
        Assert.Equal(EntryText(container, "latest.json"), json);
        Assert.Equal(bundleId, bundle.BundleId);
        Assert.Equal("internal-test", bundle.Channel);
        Assert.Equal("draft", bundle.Status);
        // Documents keep container order: the user agreement first, then the privacy policy.
        Assert.Equal(new[] { "user-agreement", "privacy-policy" }, new[] { bundle.Documents[0].Id, bundle.Documents[1].Id });
        Assert.Equal(EntryText(container, "legal/privacy-policy.txt"), bundle.Documents[1].Text);
        // Each document's Sha256 must be the GenerationHash of its raw bytes, not of the decoded
        // text.
        Assert.Equal(GenerationHash.Bytes(bundle.Documents[1].Bytes), bundle.Documents[1].Sha256);
        // The form's title and visible text both come from the document passed in, here the
        // privacy policy.
        using (LegalDocumentForm form = new LegalDocumentForm(bundle, bundle.Documents[1]))
        {
            Assert.Equal("隐私政策 - 99模拟器", form.Text);
            Assert.Equal(bundle.Documents[1].Text, form.VisibleDocumentText);
        }
    }

    /// <summary>
    /// A missing entry makes extraction return an empty manifest, a null bundle and a code; for a
    /// document the code carries its id after the colon.
    /// </summary>
    [Theory]
    [InlineData("legal/privacy-policy.txt", "LEGAL_DOCUMENT_MISSING:privacy-policy")]
    [InlineData("latest.json", "LEGAL_MANIFEST_MISSING")]
    public void ContainerMissingAnEntryFailsWithItsCode(string omitted, string code)
    {
        string container = Path.Combine(temp, "x.alvelor");
        // --omit makes the stub leave the named entry out of the container.
        Python("make_container.py", container, "--omit", omitted);
        string error;
        LegalBundle bundle;
        Assert.Equal("", InstallerOptions.ExtractManifestFromContainerFile(container, out error, out bundle));
        Assert.Equal(code, error);
        Assert.Null(bundle);
    }

    [Fact]
    public void SilentAdmissionNeedsTheBundleSha256()
    {
        string container = Path.Combine(temp, "x.alvelor");
        string bundleId = Python("make_container.py", container);
        InstallerOptions options = new InstallerOptions();
        string error;
        // The out parameter writes the bundle straight into the options field.
        options.Manifest = InstallerOptions.ExtractManifestFromContainerFile(container, out error, out options.CandidateLegalBundle);
        options.CandidateContainerPath = container;
        options.Silent = true;

        // A well-formed but wrong 64-character value must be refused with
        // LEGAL_BUNDLE_SHA256_MISMATCH and must leave consent unrecorded.
        options.AcceptLegalBundleSha256 = new string('0', 64);
        Assert.Equal("LEGAL_BUNDLE_SHA256_MISMATCH", Assert.Throws<InvalidDataException>(() => options.RequireLegalAdmission()).Message);
        Assert.False(options.LegalConsent.IsAcceptedFor(options.CandidateLegalBundle));

        // The bundle id the stub printed serves as the bundle SHA-256; upper-casing it shows the
        // match ignores hex case.
        options.AcceptLegalBundleSha256 = bundleId.ToUpperInvariant();
        options.RequireLegalAdmission();
        Assert.True(options.LegalConsent.IsAcceptedFor(options.CandidateLegalBundle));
    }

    // The box as it stands at the install click decides, whatever was ticked before.
    [Fact]
    public void WelcomeInstallClickFollowsTheAgreementBox()
    {
        string container = Path.Combine(temp, "x.alvelor");
        Python("make_container.py", container);
        string savedLocalAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        // LOCALAPPDATA points at the test folder so anything the form writes there stays inside
        // it; the finally block restores the old value.
        Environment.SetEnvironmentVariable("LOCALAPPDATA", temp);
        try
        {
            InstallerOptions options = InstallerOptions.Parse(new[] { "--offline-only", "--install-dir=" + Path.Combine(temp, "root") });
            string error;
            options.Manifest = InstallerOptions.ExtractManifestFromContainerFile(container, out error, out options.CandidateLegalBundle);
            options.CandidateContainerPath = container;
            using (InstallerForm form = new InstallerForm(options))
            {
                // Set after the form took its interactive state: no dialog blocks the test, and the
                // preflight rejection ends on the result screen.
                options.Silent = true;
                // The form is shown and repainted before its private hit rectangles are read.
                form.Show();
                form.Refresh();
                Rectangle toggle = Field<Rectangle>(form, "agreementToggleRect");
                Rectangle install = Field<Rectangle>(form, "installRect");
                // Two toggles leave the box unticked, so the install click must be refused: no
                // install starts, the step stays 1 and no consent is recorded.
                Click(form, toggle);
                Click(form, toggle);
                Click(form, install);
                Assert.False(Field<bool>(form, "installing"));
                Assert.Equal(1, Field<int>(form, "step"));
                Assert.False(options.LegalConsent.IsAcceptedFor(options.CandidateLegalBundle));

                // One more toggle ticks the box, and the click now moves to step 2 and records
                // consent for this bundle.
                Click(form, toggle);
                Click(form, install);
                Assert.Equal(2, Field<int>(form, "step"));
                Assert.True(options.LegalConsent.IsAcceptedFor(options.CandidateLegalBundle));
                // Waits up to 60 seconds for the started attempt to end or the form to close,
                // pumping messages so the form's UI work can run; the outcome itself is not
                // asserted.
                Stopwatch waited = Stopwatch.StartNew();
                while (!form.IsDisposed && Field<bool>(form, "installing") && waited.Elapsed < TimeSpan.FromSeconds(60))
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("LOCALAPPDATA", savedLocalAppData);
        }
    }

    /// <summary>
    /// Calls the protected Control.OnMouseClick with a left click at the rectangle's centre, using
    /// integer division; for example, a rectangle at 0,0 sized 10 by 5 is clicked at 5,2.
    /// </summary>
    internal static void Click(InstallerForm form, Rectangle target)
    {
        MouseEventArgs click = new MouseEventArgs(MouseButtons.Left, 1, target.X + target.Width / 2, target.Y + target.Height / 2, 0);
        typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { click });
    }

    /// <summary>
    /// Reads a private instance field by name; a misspelt name makes GetField return null, and the
    /// call then throws.
    /// </summary>
    internal static T Field<T>(InstallerForm form, string name)
    {
        return (T)typeof(InstallerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    [Fact]
    public void CloudContainerLoadsThroughRangeRequestsAsInlineManifest()
    {
        string container = Path.Combine(temp, "x.alvelor");
        string bundleId = Python("make_container.py", container);
        // The server serves the temp folder on port 0, and its first output line reports the port
        // it actually bound.
        using (Process server = Start("container_server.py", temp, "0"))
        {
            try
            {
                string first = null;
                // The read runs on its own thread so a server that never prints cannot hang the
                // test; Join caps the wait at 15 seconds.
                Thread reader = new Thread(() => first = server.StandardOutput.ReadLine());
                reader.Start();
                Assert.True(reader.Join(15000) && first != null, "stub server did not start");
                string url = "http://127.0.0.1:" + first.Split(' ')[1] + "/x.alvelor";
                string manifest, error;
                LegalBundle bundle;
                RemoteContainerIndex index = RemoteContainerIndex.LoadManifestAndLegal(url, true, out manifest, out bundle, out error);

                Assert.True(index != null, error);
                // The payload entry is indexed with DataOffset -1, so loading only the manifest
                // and legal entries must not resolve it.
                Assert.Equal(-1, index.Entries["packages/app.zip"].DataOffset);
                Assert.Equal(bundleId, bundle.BundleId);
                Assert.StartsWith(InstallerOptions.InlineManifestPrefix, manifest);
                string json;
                Assert.True(InstallerOptions.TryDecodeInlineManifest(manifest, out json));
                Assert.Equal(EntryText(container, "latest.json"), json);
                // The same URL with false as the second argument must fail, with the code
                // REMOTE_CONTAINER_URL_INVALID behind a remote_container_failed prefix.
                Assert.Null(RemoteContainerIndex.LoadManifestAndLegal(url, false, out manifest, out bundle, out error));
                Assert.Equal("remote_container_failed:REMOTE_CONTAINER_URL_INVALID", error);
            }
            finally
            {
                // Killing the server in finally keeps it from outliving the test after a failed
                // assertion.
                server.Kill();
            }
        }
    }

    /// <summary>
    /// Reads the entry as UTF-8 without a BOM; this is the reference text the loaded manifest and
    /// documents must equal.
    /// </summary>
    private static string EntryText(string container, string entry)
    {
        using (ZipArchive zip = ZipFile.OpenRead(container))
        using (StreamReader reader = new StreamReader(zip.GetEntry(entry).Open(), new UTF8Encoding(false)))
            return reader.ReadToEnd();
    }

    // Runs a stubs/ script to its end and returns its trimmed output.
    private static string Python(params string[] args)
    {
        using (Process p = Start(args))
        {
            // Output is read to the end before the wait, so a chatty script cannot block on a full
            // pipe. The script must then exit with code 0 within 30 seconds.
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(30000) && p.ExitCode == 0, args[0] + " failed");
            return output.Trim();
        }
    }

    private static Process Start(params string[] args)
    {
        // Climbs parent folders until stubs holds the named script; trimming a trailing separator
        // makes GetDirectoryName go up one real level.
        string dir = Path.GetDirectoryName(typeof(LegalContainerTests).Assembly.Location);
        while (!File.Exists(Path.Combine(dir, "stubs", args[0]))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        StringBuilder line = new StringBuilder("\"" + Path.Combine(dir, "stubs", args[0]) + "\"");
        // Each extra argument is wrapped in double quotes after the quoted script path.
        for (int i = 1; i < args.Length; i++) line.Append(" \"").Append(args[i]).Append('"');
        // Shell execution is off because .NET requires that for redirecting standard output.
        ProcessStartInfo info = new ProcessStartInfo("python3", line.ToString());
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        return Process.Start(info);
    }
}
