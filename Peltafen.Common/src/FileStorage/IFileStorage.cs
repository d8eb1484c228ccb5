/*
 * Read-only access to named files in a storage: reading text or bytes, listing names, optionally
 * filtered by path and wildcard pattern, and checking existence.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peltafen.Common.FileStorage
{
    public interface IFileStorage : IDisposable
    {
        Task<string?> GetStringAsync(string fileName);
        Task<byte[]?> GetBytesAsync(string fileName);
        IEnumerable<string> GetFileNames();
        IEnumerable<string> GetFileNames(string path, string searchPattern);
        bool HasFile(string fileName);
    }
}
