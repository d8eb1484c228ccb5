/*
 * Finds configuration files in the "config" folder under the application base directory, both as
 * loose files and as entries inside zip archives anywhere in that tree, and returns each one as a
 * relative name and a readable stream. Each extension gives a base pattern "*.{base}{ext}", and
 * each world type adds "*.{base}.{type in lower case}{ext}". Matches from every pattern are
 * merged, sorted with the defaults-first comparer, dropped if an "if-" path segment is not in the
 * conditionals, and then opened. The result is lazy, so scanning and opening happen only during
 * enumeration, and the returned streams are not disposed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Collections;

namespace Peltafen.Config
{
    public static class ConfigFileEnumerator
    {
        /// <summary>
        /// Name is the path relative to the config folder, joined with the entry path for zip
        /// entries; FileName is the file on disk; a non-null ZipEntryName selects the archive
        /// branch in CreateStream.
        /// </summary>
        public class ConfigSource
        {
            public string Name { get; set; }
            public string FileName { get; set; }
            public string? ZipEntryName { get; set; }
        }

        public class ConfigFileNameComparer : IComparer<string>
        {
            public static ConfigFileNameComparer Default = new ConfigFileNameComparer();

            /// <summary>
            /// Orders null first, then names whose first segment is "default", then names whose
            /// file part starts with "default.", then plain CompareTo. For example, "default/z.x"
            /// sorts before "b/default.x", which sorts before "a/z.x".
            /// </summary>
            public int Compare(string? x, string? y)
            {
                if (x is null && y is null) return 0;
                if (x is null && y is not null) return -1;
                if (x is not null && y is null) return +1;
                // Both values are non-null here, because every null case returned above.
                bool x0 = x.StartsWith($"default{Path.DirectorySeparatorChar}");
                bool y0 = y.StartsWith($"default{Path.DirectorySeparatorChar}");
                if (x0 && !y0) return -1;
                if (!x0 && y0) return +1;

                bool x1 = Path.GetFileName(x).StartsWith("default.");
                bool y1 = Path.GetFileName(y).StartsWith("default.");
                if (x1 && !y1) return -1;
                if (!x1 && y1) return +1;

                return x.CompareTo(y);
            }
        }

        public static IEnumerable<(string ConfigName, Stream ConfigStream)> EnumerateFiles(string fileNameBase, IReadOnlyCollection<string> worldTypes, string[] extensions)
        {
            return EnumerateFiles(fileNameBase, worldTypes, extensions, Array.Empty<string>());
        }

        public static IEnumerable<(string ConfigName, Stream ConfigStream)> EnumerateFiles(string fileNameBase, IReadOnlyCollection<string> worldTypes, string[] extensions, ICollection<string> conditionals)
        {
            var baseDirectory = AppContext.BaseDirectory;
            var configDirectory = Path.Combine(baseDirectory, "config");

            var sources = extensions
                .SelectMany(extension => EnumerateSources(configDirectory, $"*.{fileNameBase}{extension}"));

            foreach (var worldType in worldTypes)
            {
                sources = sources.Concat(extensions
                    .SelectMany(extension => EnumerateSources(configDirectory, $"*.{fileNameBase}.{worldType.ToLowerInvariant()}{extension}")));
            }

            // The sort needs every source before it yields any, so all folders and zips are
            // scanned first; a stream is opened only when its item is reached.
            return sources
                .OrderBy(f => f.Name, ConfigFileNameComparer.Default)
                .Where(f => MatchesConditionals(f.Name, conditionals))
                .Select(f => (f.Name, CreateStream(f)));
        }


        /// <summary>
        /// Walks from the full name up through each parent path; any level whose last segment
        /// starts with "if-" must itself be in conditionals. For "if-x/a.cfg", the check on "a.cfg"
        /// passes, then "if-x" must be present. The loop ends once GetDirectoryName gives an empty
        /// string.
        /// </summary>
        private static bool MatchesConditionals(string name, ICollection<string>? conditionals)
        {
            while (name.Length > 0)
            {
                string file = Path.GetFileName(name);
                string directory = Path.GetDirectoryName(name) ?? string.Empty;
                if (file.StartsWith("if-") && !conditionals.Contains(name))
                    return false;
                name = directory;
            }
            return true;
        }


        private static Stream CreateStream(ConfigSource source)
        {
            if (source.ZipEntryName != null)
            {
                // We copy the stream into a memory buffer, which is then returned.
                // This is done to work around the problem that zip archive streams are forward read only.
                using var zip = new ZipArchive(new FileStream(source.FileName, FileMode.Open, FileAccess.Read, FileShare.Read), ZipArchiveMode.Read);
                // A missing entry throws KeyNotFoundException. The copy has to finish before the
                // using blocks dispose the entry and archive on return, and the rewind lets the
                // caller read from the start.
                using (var stream = zip.GetEntry(source.ZipEntryName)?.Open() ?? throw new KeyNotFoundException())
                {
                    var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    ms.Seek(0, SeekOrigin.Begin);
                    return ms;
                }
            }
            else
            {
                return new FileStream(source.FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
        }

        /// <summary>
        /// Loose files come before zip entries here, but the later sort sets the final order.
        /// </summary>
        private static IEnumerable<ConfigSource> EnumerateSources(string path, string pattern)
        {
            return EnumerateSourcesInDirectories(path, pattern)
                .Concat(EnumerateSourcesInZipFiles(path, pattern));
        }

        private static IEnumerable<ConfigSource> EnumerateSourcesInDirectories(string path, string pattern)
        {
            return Directory.EnumerateFiles(path, pattern, SearchOption.AllDirectories)
                .Select(f => new ConfigSource
                {
                    Name = Path.GetRelativePath(path, f),
                    FileName = f,
                });
        }

        private static IEnumerable<ConfigSource> EnumerateSourcesInZipFiles(string path, string pattern)
        {
            // Each zip's relative path becomes the prefix of its entries' names.
            return Directory.EnumerateFiles(path, "*.zip", SearchOption.AllDirectories)
                .SelectMany(f => EnumerateSourcesInZipFile(f, Path.GetRelativePath(path,f), pattern));
        }

        private static IEnumerable<ConfigSource> EnumerateSourcesInZipFile(string zipFileName, string name, string pattern)
        {
            // This is an iterator, so the archive stays open while the caller enumerates and
            // closes when the loop ends or the enumerator is disposed.
            using var zip = new ZipArchive(new FileStream(zipFileName, FileMode.Open, FileAccess.Read, FileShare.Read), ZipArchiveMode.Read);
            foreach (var f in zip.Entries)
            {
                // Only the entry's last segment is matched, so entries in any folder inside the
                // zip qualify, as AllDirectories does for loose files.
                if (System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern, f.Name))
                {
                    yield return new ConfigSource
                    {
                        Name = Path.Combine(name,f.FullName),
                        FileName = zipFileName,
                        ZipEntryName = f.FullName,
                    };
                }
            }
        }
    }
}
