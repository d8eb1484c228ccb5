/*
 * Serves block textures from a jar archive laid out as
 * assets/<namespace>/textures/block/<name>.png. The constructor opens the jar and indexes every
 * such entry as namespace:name. LoadTexture reads one entry under an async lock and decodes the
 * PNG after releasing it. The jar stays open until disposal.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Nito.AsyncEx;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Tags;
using Serilog;

namespace Peltafen.Core.Textures;

public class JarTextureSource : TextureSourceBase
{
    private readonly ZipArchive _jar;


    public static ILogger Logger = Log.ForContext("SourceContext", "JarTextureSource");


    private readonly AsyncLock _zipLock = new();

    public JarTextureSource(string jarFileName)
    {
        Logger.Information("Creating JAR texture source from file {fileName}", jarFileName);

        JarFileName = jarFileName;
        
        // The archive owns the file stream and closes it on disposal. FileShare.ReadWrite lets
        // other processes keep the file open for writing.
        _jar = new ZipArchive(new FileStream(JarFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
            ZipArchiveMode.Read, false);

        // The index is built eagerly, so the jar's entry list is walked only once.
        TextureNames = new HashSet<string>(LoadTextureNames());
    }

    public string JarFileName { get; }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            _jar.Dispose();
        }
    }

    protected override async Task<Image<Rgba32>?> LoadTexture(string textureName)
    {
        // Split
        var colonPosition = textureName.IndexOf(':');
        // Splits at the first colon, so demo:stone gives namespace demo and name stone; names are
        // expected in the indexed namespace:name form.
        var nameSpace = textureName.Substring(0, colonPosition);
        var name = textureName.Substring(colonPosition + 1);

        // Copy the jar entry into memory so the image is decoded outside the lock
        using var memoryCacheStream = new MemoryStream();

        using (await _zipLock.LockAsync())
        {
            // Only the block texture folder is searched, with the .png extension added.
            var entry = _jar.GetEntry($"assets/{nameSpace}/textures/block/{name}.png");

            if (entry == null)
            {
                return null;
            }

            Logger.Information("Loading texture from {JarFileName}/{Name}", JarFileName, entry.Name);

            await using var stream = entry.Open();
            await stream.CopyToAsync(memoryCacheStream).ConfigureAwait(false);
            // The copy leaves the position at the end, so the stream is rewound before the decoder
            // reads it outside the lock.
            memoryCacheStream.Seek(0, SeekOrigin.Begin);
        }
        

        return await Image.LoadAsync<Rgba32>(memoryCacheStream).ConfigureAwait(false);
    }


    private IEnumerable<string> LoadTextureNames()
    {
        // Subfolders are allowed in the name group, so assets/demo/textures/block/ore/iron.png
        // indexes as demo:ore/iron. Entries outside textures/block are ignored.
        var regex = new Regex(@"^assets/([a-zA-Z0-9_\-]+)/textures/block/([a-zA-Z0-9_\-\/]+).png$",
            RegexOptions.Compiled);
        foreach (var file in _jar.Entries)
        {
            var match = regex.Match(file.FullName);
            if (!match.Success)
            {
                continue;
            }

            yield return match.Groups[1].Value + ":" + match.Groups[2].Value;
        }
    }
}
