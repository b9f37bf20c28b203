/*
 * Serves two built-in scenes plus imported HTML scenes stored as files in one directory, and
 * remembers the selected scene id in a file there. Import checks the HTML, saves it under a
 * generated id that is also its file name, and Entry later recovers the title from that name.
 * Imported, Load and Remove accept only ids that Entry can parse. Import and Remember both write
 * through WriteFile.
 */
using System.IO;
using System.Text;

namespace PixelVolume;

internal sealed record SceneEntry(string Id, string Title);

internal sealed record SceneContent(string Kind, string? Html = null);

internal sealed class SceneLibrary
{
    internal static readonly SceneEntry Room = new("room", "像素房间");
    internal static readonly SceneEntry Village = new("village", "雾溪村");
    /// <summary>
    /// Throws on invalid bytes instead of substituting replacement characters, and ReadHtml turns
    /// that into an encoding error.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private const int MaximumBytes = 8 * 1024 * 1024;
    private readonly string directory;
    private string SelectionFile => Path.Combine(directory, "selected");

    internal SceneLibrary(string? directory = null)
    {
        this.directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PixelVolume", "Scenes");
    }

    internal IReadOnlyList<SceneEntry> Imported()
    {
        if (!Directory.Exists(directory))
        {
            return Array.Empty<SceneEntry>();
        }
        // Files whose names don't match the generated id format are dropped, because Entry returns
        // null for them and OfType filters the nulls out.
        return Directory.EnumerateFiles(directory, "*.html")
            .Select(path => Path.GetFileName(path))
            .Select(Entry)
            .OfType<SceneEntry>()
            .OrderBy(scene => scene.Title, StringComparer.CurrentCulture)
            .ToArray();
    }

    internal string SelectedId()
    {
        return File.Exists(SelectionFile)
            ? File.ReadAllText(SelectionFile)
            : Room.Id;
    }

    internal SceneContent Load(string id)
    {
        // Built-in scenes carry their id as Kind and no HTML; any other id must be a well-formed
        // imported id whose file exists, or ImportedPath or ReadHtml throws.
        return id == Room.Id || id == Village.Id
            ? new SceneContent(id)
            : new SceneContent("html", ReadHtml(ImportedPath(id)));
    }

    internal void Remember(string id)
    {
        WriteFile(SelectionFile, id);
    }

    internal SceneEntry Import(string path)
    {
        var html = ReadHtml(path);
        var title = Path.GetFileNameWithoutExtension(path).Trim();
        if (title.Length > 80)
        {
            // Cuts to 80 UTF-16 units, or to 79 when unit 80 starts a surrogate pair, so half a
            // character is never kept.
            title = title[..(char.IsHighSurrogate(title[79]) ? 79 : 80)];
        }
        if (title.Length == 0)
        {
            title = "导入场景";
        }
        var id = $"{Guid.NewGuid():N}-{title}.html";
        WriteFile(Path.Combine(directory, id), html);
        return new SceneEntry(id, title);
    }

    internal void Remove(string id)
    {
        File.Delete(ImportedPath(id));
    }

    private string ImportedPath(string id)
    {
        if (Entry(id) is null)
        {
            throw new InvalidDataException("找不到这个导入场景。");
        }
        return Path.Combine(directory, id);
    }

    private static SceneEntry? Entry(string id)
    {
        // Imported ids are "<32 hex guid>-<title>.html", so the shortest valid id is 32 + 1 + 0 +
        // 5 = 38 chars; requiring 39 also rejects an empty title, which Import never produces
        // since it falls back to "导入场景".
        if (id.Length < 39
            || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || !id.EndsWith(".html", StringComparison.Ordinal)
            || id[32] != '-'
            || !Guid.TryParseExact(id[..32], "N", out _))
        {
            return null;
        }
        // The title is the text between the dash after the guid and the .html suffix, so 32 hex
        // digits followed by "-Garden.html" yields "Garden".
        return new SceneEntry(id, id[33..^5]);
    }

    private static string ReadHtml(string path)
    {
        using var stream = File.OpenRead(path);
        // Checked before allocating, which also keeps the int cast below in range.
        if (stream.Length > MaximumBytes)
        {
            throw new InvalidDataException("场景 HTML 需小于或等于 8 MB。");
        }
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        try
        {
            // Encoding.UTF8 in WriteFile emits a byte-order mark, and the strict decoder keeps it
            // as U+FEFF, so it is trimmed before the emptiness check.
            var html = StrictUtf8.GetString(bytes).TrimStart('\uFEFF');
            if (string.IsNullOrWhiteSpace(html))
            {
                throw new InvalidDataException("场景 HTML 为空。");
            }
            return html;
        }
        catch (DecoderFallbackException)
        {
            throw new InvalidDataException("请将场景保存为 UTF-8 编码的 HTML。");
        }
    }

    private void WriteFile(string path, string text)
    {
        Directory.CreateDirectory(directory);
        // The temporary file sits in the target directory and has a unique name, so the target is
        // only replaced once the text has been fully written.
        var temporary = Path.Combine(directory, $"{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temporary, text, Encoding.UTF8);
            File.Move(temporary, path, true);
        }
        finally
        {
            // After a successful move this delete finds nothing; after a failed write it removes
            // the leftover file.
            File.Delete(temporary);
        }
    }
}
