using SroRemote.Assets;
using Xunit;

namespace SroRemote.Tests.Assets;

public class Pk2ArchiveTests
{
    [Fact]
    public void FindsFilesAcrossChainedBlocksIgnoringCase()
    {
        var path = Path.Combine(PackFile.TempDir(), "Media.pk2");
        // 30 files in one folder need two blocks, so the later ones are found through the chain.
        var files = Enumerable.Range(0, 30).ToDictionary(i => $"data\\f{i:D2}.txt", i => new[] { (byte)i });
        PackFile.Write(path, files);
        using var a = new Pk2Archive(path, readOnly: true, PackFile.Key);
        Assert.Equal(new byte[] { 29 }, a.TryReadFile("DATA/F29.TXT"));
        Assert.Equal(new byte[] { 0 }, a.TryReadFile(@"data\f00.txt"));
        Assert.Null(a.TryReadFile(@"data\f30.txt"));
        Assert.Null(a.TryReadFile(@"data"));
    }

    [Fact]
    public void RefusesAFileThatIsNotAPack()
    {
        var path = Path.Combine(PackFile.TempDir(), "Media.pk2");
        File.WriteAllBytes(path, new byte[300]);
        Assert.Throws<InvalidDataException>(() => new Pk2Archive(path, readOnly: true, PackFile.Key));
        // The refused file is released: it can be deleted at once.
        File.Delete(path);
    }
}
