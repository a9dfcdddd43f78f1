/*
 * Drives the ZipFile wrapper over the ZipArchive class on small archives written with
 * System.IO.Compression. The tests read names, kinds and compression methods, and extract single
 * items, lists and whole archives while recording ExtractProgress events. They add and remove
 * files through an archive opened for read and write. They also check the errors for unknown
 * names, empty targets, paths leaving the target, cancelled extraction and duplicate adds.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WexInstallerUpdater.Zip;
using Xunit;
using Compression = System.IO.Compression;

namespace WexInstaller.Tests
{
  public class ZipTests
  {
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    /// <summary>
    /// Writes a zip of name/text pairs; a name ending in / is a folder entry.
    /// </summary>
    private string MakeZip(params string[] entries)
    {
      Directory.CreateDirectory(_folder);
      string path = Path.Combine(_folder, "test.zip");
      using (var zip = Compression.ZipFile.Open(path, Compression.ZipArchiveMode.Create))
      {
        // Entries come in name/text pairs, so i steps by two and entries[i + 1] is the text; the
        // array must have an even length.
        for (int i = 0; i < entries.Length; i += 2)
        {
          using (var writer = new StreamWriter(zip.CreateEntry(entries[i]).Open()))
          {
            writer.Write(entries[i + 1]);
          }
        }
      }
      return path;
    }

    [Fact]
    public void ReadsExtractsAndUpdatesAnArchive()
    {
      string zipPath = MakeZip("a.txt", "aaaaaa", "sub/b.txt", new string('b', 2500), "sub/deep/c.txt", "cc", "sub/empty/", "");
      string target = Path.Combine(_folder, "out");
      var events = new List<ExtractProgressEventArgs>();
      using (var zip = ZipFile.Read(zipPath))
      {
        // Names come back in the order the entries were written.
        Assert.Equal(new[] { "a.txt", "sub/b.txt", "sub/deep/c.txt", "sub/empty/" }, zip.FileNames);
        var folder = zip.ZipItems.First(i => i.Name == "sub/empty/");
        Assert.True(folder.IsDirectory);
        // The empty folder entry is stored and the 2500-byte file is deflated when the archive is
        // written, so the two methods differ.
        Assert.Equal(CompressionMethod.None, folder.CompressionMethod);
        Assert.Equal(CompressionMethod.Deflate, zip.ZipItems.First(i => i.Name == "sub/b.txt").CompressionMethod);

        // A single item is extracted with its folders, sub/deep, created under the target.
        zip.ExtractItem("sub/deep/c.txt", target);
        Assert.Equal("cc", File.ReadAllText(Path.Combine(target, "sub", "deep", "c.txt")));
      }
      // An item's stream is closed once it is extracted, so everything is extracted from a new read.
      using (var zip = ZipFile.Read(zipPath))
      {
        zip.ExtractProgress += (sender, e) => events.Add(e);
        zip.ExtractAll(target);
      }
      Assert.Equal(new string('b', 2500), File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
      Assert.True(Directory.Exists(Path.Combine(target, "sub", "empty")));
      var first = events.First();
      Assert.Equal(ExtractProgressEventType.BeforeExtractGroup, first.EventType);
      Assert.Equal(4, first.TotalItemsQty);
      // Total bytes are the uncompressed sizes: 6 + 2500 + 2 + 0 for the folder gives 2508.
      Assert.Equal(2508, first.TotalBytesToExtract);
      var last = events.Last();
      Assert.Equal(ExtractProgressEventType.AfterExtractGroup, last.EventType);
      Assert.Equal(4, last.ExtractedItemsQty);
      Assert.Equal(2508, last.ExtractedBytes);
      Assert.All(events, e => Assert.True(e.ExtractedBytes <= e.TotalBytesToExtract));
      Assert.Equal(4, events.Count(e => e.EventType == ExtractProgressEventType.AfterExtractItem));
      // b.txt's 2500 bytes come in writes of 1024, 1024 and 452, after a.txt's 6.
      Assert.Equal(new long[] { 1030, 2054, 2506 }, events.Where(e => e.EventType == ExtractProgressEventType.DuringExtractBytesWritten && e.CurrentZipFileItem.Name == "sub/b.txt").Select(e => e.ExtractedBytes));

      // The added item is named by the path it is added from.
      string added = Path.Combine(_folder, "added.txt");
      File.WriteAllText(added, "added");
      // Opened for read and write, the archive takes adds and removes, which are written to the
      // file at dispose, so the check after this block uses a new read.
      using (var zip = new ZipFile(ZipArchive.OpenOnFile(zipPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, false)))
      {
        zip.AddFile(added);
        zip.RemoveFile("a.txt");
        // The removal shows in FileNames at once, before anything is written.
        Assert.DoesNotContain("a.txt", zip.FileNames);
      }
      using (var zip = ZipFile.Read(zipPath))
      {
        // On the new read the added item comes last, under its full path.
        Assert.Equal(new[] { "sub/b.txt", "sub/deep/c.txt", "sub/empty/", added }, zip.FileNames);
        zip.ExtractItem(added, target);
      }
      // The added item's name is an absolute path, so it lands at the target followed by that
      // whole path, as in /tmp/x/out + /tmp/x/added.txt = /tmp/x/out/tmp/x/added.txt.
      Assert.Equal("added", File.ReadAllText(target + added));
    }

    [Fact]
    public void ExtractItemsCountsTheGroupAndReportsMissingNames()
    {
      string zipPath = MakeZip("a.txt", "aaa", "b.txt", "bb");
      var events = new List<ExtractProgressEventArgs>();
      using (var zip = ZipFile.Read(zipPath))
      {
        zip.ExtractProgress += (sender, e) => events.Add(e);
        // x is missing, so the call throws after extracting a.txt and b.txt, and names x in the
        // message.
        var error = Assert.Throws<ZipException>(() => zip.ExtractItems(new[] { "a.txt", "x", "b.txt" }, Path.Combine(_folder, "out")));
        Assert.Equal("Extracted 2 of 3 items, the following items were not found in archive: x", error.Message);
      }
      // Only found items count: a.txt's 3 bytes and b.txt's 2 give 5.
      Assert.Equal(5, events.First().TotalBytesToExtract);
      Assert.Equal(2, events.Last().ExtractedItemsQty);
      Assert.Equal(5, events.Last().ExtractedBytes);
      Assert.All(events, e => Assert.True(e.ExtractedBytes <= e.TotalBytesToExtract));
    }

    [Fact]
    public void ACancelStopsTheItemAndTheRestOfTheGroup()
    {
      string zipPath = MakeZip("a.txt", "aaa", "b.txt", new string('b', 2500), "c.txt", "cc");
      string target = Path.Combine(_folder, "out");
      var events = new List<ExtractProgressEventArgs>();
      using (var zip = ZipFile.Read(zipPath))
      {
        zip.ExtractProgress += (sender, e) =>
        {
          events.Add(e);
          // Cancel is set on b.txt's first write report, after a.txt has finished.
          e.Cancel = e.EventType == ExtractProgressEventType.DuringExtractBytesWritten && e.CurrentZipFileItem.Name == "b.txt";
        };
        zip.ExtractAll(target);
      }
      Assert.Equal("aaa", File.ReadAllText(Path.Combine(target, "a.txt")));
      // b.txt is left out and c.txt is never started, so only a.txt counts as extracted.
      Assert.False(File.Exists(Path.Combine(target, "b.txt")));
      Assert.False(File.Exists(Path.Combine(target, "c.txt")));
      Assert.Equal(1, events.Last().ExtractedItemsQty);

      // A cancel before the item starts writes nothing.
      using (var zip = ZipFile.Read(zipPath))
      {
        zip.ExtractProgress += (sender, e) => e.Cancel = e.EventType == ExtractProgressEventType.BeforeExtractItem;
        zip.ExtractItem("c.txt", target);
      }
      Assert.False(File.Exists(Path.Combine(target, "c.txt")));
    }

    [Fact]
    public void RejectsUnknownNamesEmptyTargetsAndPathsLeavingTheTarget()
    {
      string zipPath = MakeZip("a.txt", "a", "../evil.txt", "evil");
      using (var zip = ZipFile.Read(zipPath))
      {
        // The name is looked up before the target is checked, so an unknown name with an empty
        // target still gives the not-found error.
        Assert.Equal("Item not found in archive.", Assert.Throws<ZipException>(() => zip.ExtractItem("x.txt", "")).Message);
        Assert.Equal("Invalid empty target path.", Assert.Throws<ZipException>(() => zip.ExtractItem("a.txt", "")).Message);
        Assert.Equal("Invalid empty target path.", Assert.Throws<ZipException>(() => zip.ExtractAll(null)).Message);
        // The entry name ../evil.txt would resolve to the folder above out. The failure comes
        // wrapped, with the reason in the inner exception.
        var error = Assert.Throws<ZipException>(() => zip.ExtractItem("../evil.txt", Path.Combine(_folder, "out")));
        Assert.Equal("Item path is outside of the target path.", error.InnerException.Message);
      }
      // Nothing is written next to out either.
      Assert.False(File.Exists(Path.Combine(_folder, "evil.txt")));
    }

    [Fact]
    public void AddingANameThatIsThereFails()
    {
      string zipPath = MakeZip("a.txt", "a");
      using (var zip = new ZipFile(ZipArchive.OpenOnFile(zipPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, false)))
      {
        // The name is already in the archive, so the add is refused with a ZipException.
        Assert.Equal("File already exists in archive.", Assert.Throws<ZipException>(() => zip.AddFile("a.txt")).Message);
      }
      using (var zip = ZipFile.Read(zipPath))
      {
        // A fresh read shows the archive unchanged by the failed add.
        Assert.Equal(new[] { "a.txt" }, zip.FileNames);
      }
    }
  }
}
