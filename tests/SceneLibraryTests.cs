using Xunit;

namespace PixelVolume.Tests;

public sealed class SceneLibraryTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory().FullName;
    private string Scenes => Path.Combine(root, "scenes");

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void ImportedSceneIsListedLoadedRememberedAndRemoved()
    {
        var library = new SceneLibrary(Scenes);
        Assert.Equal("room", library.SelectedId());
        var source = Path.Combine(root, "雨夜.html");
        File.WriteAllText(source, "<p>雨</p>");

        var scene = library.Import(source);
        Assert.Equal("雨夜", scene.Title);
        Assert.Equal([scene], library.Imported());
        Assert.Equal(new SceneContent("html", "<p>雨</p>"), library.Load(scene.Id));
        library.Remember(scene.Id);
        Assert.Equal(scene.Id, new SceneLibrary(Scenes).SelectedId());
        library.Remove(scene.Id);
        Assert.Empty(library.Imported());
        Assert.Equal(new SceneContent("room"), library.Load("room"));
        Assert.Equal(new SceneContent("village"), library.Load("village"));
    }

    [Fact]
    public void ImportRefusesEmptyNonUtf8AndOversizedFilesAndWritesNothing()
    {
        var library = new SceneLibrary(Scenes);
        var source = Path.Combine(root, "场景.html");
        foreach (var bytes in new[] { [], [0xEF, 0xBB, 0xBF], [0x3C, 0xFF, 0x3E], new byte[8 * 1024 * 1024 + 1] })
        {
            File.WriteAllBytes(source, bytes);
            Assert.Throws<InvalidDataException>(() => library.Import(source));
        }
        Assert.False(Directory.Exists(Scenes));
    }

    [Fact]
    public void LoadAndRemoveRefuseIdsThatAreNotImportedScenes()
    {
        var library = new SceneLibrary(Scenes);
        foreach (var id in new[] { $"{Guid.NewGuid():N}-..{Path.DirectorySeparatorChar}场景.html", new string('z', 32) + "-场景.html" })
        {
            Assert.Throws<InvalidDataException>(() => library.Load(id));
            Assert.Throws<InvalidDataException>(() => library.Remove(id));
        }
        // The window's remove button relies on this for the built-in scenes.
        Assert.Throws<InvalidDataException>(() => library.Remove("room"));
    }

    [Fact]
    public void LongTitleIsCutWithoutSplittingASurrogatePair()
    {
        var source = Path.Combine(root, new string('a', 79) + "😀b.html");
        File.WriteAllText(source, "<p></p>");
        var library = new SceneLibrary(Scenes);

        var scene = library.Import(source);
        Assert.Equal(new string('a', 79), scene.Title);
        Assert.Equal([scene], library.Imported());
    }
}
