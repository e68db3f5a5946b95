/*
 * Exercises FolderFileSystem, through IFolderFileSystem, on a new temp directory for each test
 * instance, removed again in Dispose. Every test returns at once on Windows, so their checks run
 * only on other systems. They check that Lstat describes a link itself, and that an anchored tree
 * creates and replaces files only on a matching identity. They also check that the tree refuses a
 * path through a link, and that OpenForCopy opens a regular file but not a link.
 */
using System.Text;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Zensavex.Git.FileSystem;

namespace Zensavex.Tests.Git;

/// <summary>
/// The no-follow file layer on a temp folder, through FolderFileSystem as the program registers
/// it (IFolderFileSystem).
/// </summary>
public sealed class FolderFileSystemTests : IDisposable
{
    private readonly string _root;
    private readonly IFolderFileSystem _fs = new FolderFileSystem();

    public FolderFileSystemTests()
    {
        var path = Path.Combine(Path.GetTempPath(), "zensavex-fs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        // _root holds the canonical form returned by the file layer itself, and every path in the
        // tests is built under it.
        _root = _fs.Canonicalize(path);
    }

    public void Dispose()
    {
        // An IOException during cleanup is swallowed so a leftover directory does not fail the
        // test.
        try
        {
            Directory.Delete(_root, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    [Fact]
    public void Lstat_reports_a_file_and_a_link_itself_never_its_target()
    {
        if (OperatingSystem.IsWindows()) return;
        var file = Path.Combine(_root, "f.txt");
        File.WriteAllText(file, "12345");
        var link = Path.Combine(_root, "l");
        // The link's target is the relative name f.txt, which LinkTarget must report unchanged.
        File.CreateSymbolicLink(link, "f.txt");

        var fileStat = _fs.Lstat(file);
        var linkStat = _fs.Lstat(link);

        Assert.Equal(FolderObjectType.File, fileStat.Kind);
        Assert.Equal(5, fileStat.Size);
        Assert.Equal(new FileInfo(file).LastWriteTimeUtc, fileStat.LastWriteUtc);
        // A new file with no extra hard links has a link count of 1.
        Assert.Equal(1u, fileStat.LinkCount);
        Assert.Equal(FolderObjectType.Symlink, linkStat.Kind);
        Assert.Equal("f.txt", linkStat.LinkTarget);
        // Different inodes show the link's own entry was read, not the file it points to.
        Assert.NotEqual(fileStat.Inode, linkStat.Inode);
        // A missing path yields a stat with Exists false instead of throwing.
        Assert.False(_fs.Lstat(Path.Combine(_root, "none")).Exists);
    }

    [Fact]
    public void An_anchored_tree_writes_replaces_and_refuses_a_link_on_the_way()
    {
        if (OperatingSystem.IsWindows()) return;
        Directory.CreateDirectory(Path.Combine(_root, "real"));
        // Anything written through linked would land in real, which is what the later refusal
        // guards.
        Directory.CreateSymbolicLink(Path.Combine(_root, "linked"), Path.Combine(_root, "real"));
        using var tree = _fs.OpenTree(_root);

        Assert.True(tree.CreateDirectory("dir", null));
        var written = tree.WriteFile("dir/a.txt", new MemoryStream(Encoding.UTF8.GetBytes("first")),
            new AnchoredWriteOptions(AnchoredReplace.CreateNew));
        Assert.Equal(5, written.Size);
        // CreateNew on a file that already exists throws AnchoredTargetChangedException, and the
        // first content stays.
        Assert.Throws<AnchoredTargetChangedException>(() => tree.WriteFile("dir/a.txt",
            new MemoryStream(Encoding.UTF8.GetBytes("again")), new AnchoredWriteOptions(AnchoredReplace.CreateNew)));
        // Existing with the identity of the first write allows replacing only that file; it
        // matches here, so "second!" replaces "first".
        tree.WriteFile("dir/a.txt", new MemoryStream(Encoding.UTF8.GetBytes("second!")),
            new AnchoredWriteOptions(AnchoredReplace.Existing(AnchoredIdentity.Of(written))));
        using (var read = new StreamReader(tree.OpenRead("dir/a.txt")))
        {
            Assert.Equal("second!", read.ReadToEnd());
        }

        var ex = Assert.Throws<AnchoredPathException>(() => tree.WriteFile("linked/b.txt",
            new MemoryStream([1]), new AnchoredWriteOptions(AnchoredReplace.CreateNew)));
        Assert.Equal(AnchoredPathProblem.LinkOnPath, ex.Problem);
        // Beyond the exception, this checks that nothing was written into real through the link.
        Assert.False(File.Exists(Path.Combine(_root, "real", "b.txt")));
        Assert.Equal(AnchoredWritability.Writable, tree.ProbeWritable("dir"));
        Assert.Equal(AnchoredWritability.Missing, tree.ProbeWritable("nothing"));
        // No entries named .zensavex-* remain in dir after the successful and refused writes.
        Assert.Empty(Directory.GetFiles(Path.Combine(_root, "dir"), ".zensavex-*"));
    }

    [Fact]
    public void OpenForCopy_reads_a_file_and_refuses_a_link_in_its_place()
    {
        if (OperatingSystem.IsWindows()) return;
        var file = Path.Combine(_root, "f.txt");
        File.WriteAllText(file, "12345");
        var link = Path.Combine(_root, "l");
        // Unlike the Lstat test, this link's target is the absolute path.
        File.CreateSymbolicLink(link, file);

        using (var read = new StreamReader(_fs.OpenForCopy(file)))
        {
            Assert.Equal("12345", read.ReadToEnd());
        }
        // The link is refused with some IOException; Dispose closes a stream should one be
        // returned.
        Assert.ThrowsAny<IOException>(() => _fs.OpenForCopy(link).Dispose());
        Assert.Throws<FileNotFoundException>(() => _fs.OpenForCopy(Path.Combine(_root, "none")));
    }
}
