// Stand-in for the nopCommerce host: physical file access under the host's content root.
namespace Nop.Core.Infrastructure;

/// <summary>
/// Files on disk; "~/x" and "/x" are under the content root
/// </summary>
public partial class NopFileProvider : INopFileProvider
{
    public NopFileProvider(string contentRootPath)
    {
        ContentRootPath = Path.GetFullPath(contentRootPath);
    }

    /// <summary>
    /// Gets the host's content root
    /// </summary>
    public string ContentRootPath { get; }

    public virtual string MapPath(string path)
    {
        // A null path gives the content root in this stub, whereas nopCommerce's MapPath calls
        // Replace on the path first and so throws.
        if (string.IsNullOrEmpty(path))
            return ContentRootPath;

        if (Path.IsPathRooted(path) && path.StartsWith(ContentRootPath, StringComparison.Ordinal))
            return path;

        path = path.Replace('\\', '/');
        if (path.StartsWith('~'))
            path = path[1..];

        return Path.Combine(ContentRootPath, path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
    }

    public virtual bool DirectoryExists(string path) => Directory.Exists(path);

    public virtual void CreateDirectory(string path)
    {
        if (!DirectoryExists(path))
            Directory.CreateDirectory(path);
    }

    public virtual string Combine(params string[] paths) => Path.Combine(paths);

    public virtual bool FileExists(string filePath) => File.Exists(filePath);

    public virtual Task<byte[]> ReadAllBytesAsync(string filePath) =>
        File.Exists(filePath) ? File.ReadAllBytesAsync(filePath) : Task.FromResult(Array.Empty<byte>());

    public virtual async Task WriteAllBytesAsync(string filePath, byte[] bytes)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        await File.WriteAllBytesAsync(filePath, bytes);
    }

    public virtual string GetFileName(string path) => Path.GetFileName(path);
}
