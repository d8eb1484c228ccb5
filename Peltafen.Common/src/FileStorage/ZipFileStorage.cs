/*
 * Serves files from a zip archive opened for reading. Names may use either slash and are converted
 * to the forward slashes used by entry names. One AsyncLock serializes the async readers, since
 * they share the archive's underlying stream. Listing and existence checks read the entry list
 * without taking the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using SixLabors.ImageSharp;

namespace Peltafen.Common.FileStorage
{
    public class ZipFileStorage : IFileStorage
    {
        private readonly ZipArchive _zipArchive;
        private readonly AsyncLock _zipLock = new();

        /// <summary>
        /// Sharing the file for writing and deletion lets other processes modify or remove it while
        /// this archive keeps it open.
        /// </summary>
        public ZipFileStorage(string fileName) : this(new ZipArchive(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
        {

        }

        public ZipFileStorage(ZipArchive zipArchive)
        {
            _zipArchive = zipArchive;
        }

        public void Dispose()
        {
            _zipArchive.Dispose();
        }

        private async Task<Stream?> GetStreamAsync(string fileName)
        {
            var file = _zipArchive.GetEntry(fileName.Replace('\\', '/'));

            if (file is null)
            {
                return null;
            }

            var stream = await file.OpenAsync(CancellationToken.None).ConfigureAwait(false);
            return stream;
        }

        public async Task<string?> GetStringAsync(string fileName)
        {
            using var _ = await _zipLock.LockAsync().ConfigureAwait(false);

            var stream = await GetStreamAsync(fileName).ConfigureAwait(false);
            if (stream is null)
            {
                return null;
            }

            // Disposing the reader also disposes the entry stream.
            using var sr = new StreamReader(stream);
            return await sr.ReadToEndAsync().ConfigureAwait(false);
        }

        public async Task<byte[]?> GetBytesAsync(string fileName)
        {
            using var _ = await _zipLock.LockAsync().ConfigureAwait(false);

            var stream = await GetStreamAsync(fileName).ConfigureAwait(false);
            if (stream is null)
            {
                return null;
            }

            await using var streamScope = stream.ConfigureAwait(false);

            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms).ConfigureAwait(false);
            return ms.ToArray();
        }

        public IEnumerable<string> GetFileNames()
        {
            return _zipArchive.Entries.Select(e => e.FullName);
        }

        public IEnumerable<string> GetFileNames(string path, string searchPattern)
        {
            // create regex
            if (path != string.Empty && !Path.EndsInDirectorySeparator(path))
            {
                // An empty path gets no separator, so the pattern is matched against the whole
                // entry name.
                path = path + Path.DirectorySeparatorChar;
            }
            path = path.Replace('\\', '/');
            // Wildcards become regex: * matches any run of characters, including slashes, and ?
            // matches any single character. For path "img" and pattern "*.png" the regex is
            // ^img/.*\.png$, which also matches img/a/b.png.
            var regexPattern = "^" + Regex.Escape(path + searchPattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            var regex = new Regex(regexPattern, RegexOptions.Compiled);

            return _zipArchive.Entries
                .Where(e => regex.IsMatch(e.FullName))
                .Select(e => e.FullName);
        }

        public bool HasFile(string fileName)
        {
            return _zipArchive.GetEntry(fileName.Replace('\\', '/')) != null;
        }
    }
}
