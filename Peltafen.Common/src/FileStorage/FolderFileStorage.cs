/*
 * Reads files from one directory tree by resolving each requested name under a fixed root. Names
 * that resolve outside the root or do not exist give null, or an empty list for folders.
 */
namespace Peltafen.Common.FileStorage;
public class FolderFileStorage : IFileStorage
{
	private readonly string _rootPath;

	public FolderFileStorage(string rootPath)
	{
		_rootPath = Path.GetFullPath(rootPath);
		// The trailing separator makes the prefix checks below reject sibling folders such as
		// "data2" when the root is "data".
		if (!Path.EndsInDirectorySeparator(_rootPath))
			_rootPath += Path.DirectorySeparatorChar;
	}

	public void Dispose()
	{
	}

	public async Task<byte[]?> GetBytesAsync(string fileName)
	{
		var file = GetName(fileName);
		if (file == null)
			return null;
		return await File.ReadAllBytesAsync(file).ConfigureAwait(false);
	}

	public IEnumerable<string> GetFileNames() =>
		Directory.GetFiles(_rootPath, "*", SearchOption.AllDirectories);

	public IEnumerable<string> GetFileNames(string logicalSubDir, string searchPattern)
	{
		var dir = Path.GetFullPath(Path.Combine(_rootPath, logicalSubDir));
		if (!dir.StartsWith(_rootPath) || !Directory.Exists(dir))
			return [];
		return Directory.GetFiles(dir, searchPattern, SearchOption.AllDirectories);
	}

	public bool HasFile(string fileName) => GetName(fileName) != null;

	public async Task<string?> GetStringAsync(string fileName)
	{
		var file = GetName(fileName);
		if (file == null)
			return null;
		return await File.ReadAllTextAsync(file).ConfigureAwait(false);
	}

	private string? GetName(string fileName)
	{
		// A rooted fileName or ".." segments can resolve outside the root; the StartsWith check
		// turns those into null.
		var file = Path.GetFullPath(Path.Combine(_rootPath, fileName));
		if (!file.StartsWith(_rootPath) || !File.Exists(file))
			return null;

		return file;
	}
}
