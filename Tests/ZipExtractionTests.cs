/*
 * Builds single-entry zip archives in memory with a chosen name and external attributes.
 * ExtractZipToStage must refuse each with a given code prefix, never call its write callback, and
 * create nothing under the temp folder. A second test checks that
 * PayloadPathBudget.NormalizeMember turns forward slashes into backslashes, drops a trailing
 * separator and reports whether the entry is a directory.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

// A successful extraction needs Windows (RequireUnderZipStage builds the stage prefix with '\',
// then NTFS identity via kernel32), so these tests cover the entry rules that refuse an archive
// before anything is written.
public class ZipExtractionTests : IDisposable
{
    private readonly string temp = Path.Combine(Path.GetTempPath(), "zip-extraction-" + Guid.NewGuid().ToString("N"));

    public ZipExtractionTests() { Directory.CreateDirectory(temp); }

    public void Dispose() { try { Directory.Delete(temp, true); } catch { } }

    [Theory]
    [InlineData("../evil.dll", 0, "ZIP_PATH_COMPONENT_INVALID:")]
    [InlineData("bin/../../evil.dll", 0, "ZIP_PATH_COMPONENT_INVALID:")]
    [InlineData("/evil.dll", 0, "ZIP_PATH_INVALID:")]
    [InlineData("bin//a.dll", 0, "ZIP_PATH_COMPONENT_INVALID:")]
    [InlineData("bin/nul.txt", 0, "ZIP_DOS_DEVICE_FORBIDDEN:")]
    [InlineData("bin/a.dll.99part", 0, "ZIP_NATIVE_DEFERRED_SUFFIX_FORBIDDEN:")]
    [InlineData("bin/link", unchecked((int)0xA1FF0000), "ZIP_UNIX_SPECIAL_ENTRY_FORBIDDEN:")]
    public void UnsafeEntryIsRefusedBeforeTheStageIsCreated(string name, int attributes, string code)
    {
        MemoryStream bytes = new MemoryStream();
        // The archive leaves the stream open, so disposing it writes the central directory while
        // the bytes stay readable.
        using (ZipArchive zip = new ZipArchive(bytes, ZipArchiveMode.Create, true))
            zip.CreateEntry(name).ExternalAttributes = attributes;
        // The stream is rewound so the reading archive starts at the first byte.
        bytes.Position = 0;
        string written = null;
        using (ZipArchive zip = new ZipArchive(bytes, ZipArchiveMode.Read))
        {
            InvalidDataException error = Assert.Throws<InvalidDataException>(() =>
                InstallerForm.ExtractZipToStage(zip, Path.Combine(temp, "stage"), path => written = path));
            // Only the code prefix up to its colon is compared.
            Assert.StartsWith(code, error.Message);
        }
        Assert.Null(written);
        // An empty temp folder shows the stage folder was never created.
        Assert.Empty(Directory.GetFileSystemEntries(temp));
    }

    [Fact]
    public void EntryNamesAreCanonicalisedToBackslashForm()
    {
        bool directory;
        Assert.Equal("bin\\x64\\a.dll", PayloadPathBudget.NormalizeMember("bin/x64/a.dll", out directory));
        Assert.False(directory);
        // Mixed separators and a trailing slash give data\maps, with directory set to true.
        Assert.Equal("data\\maps", PayloadPathBudget.NormalizeMember("data\\maps/", out directory));
        Assert.True(directory);
    }
}
