// Stand-in for the nopCommerce host: file access under the host's content root, written from the plug-in's calls.
namespace Nop.Core.Infrastructure;

/// <summary>
/// File system access relative to the host's content root
/// </summary>
public partial interface INopFileProvider
{
    /// <summary>
    /// Maps a virtual path ("~/App_Data/...") to a physical path
    /// </summary>
    string MapPath(string path);

    bool DirectoryExists(string path);

    void CreateDirectory(string path);

    string Combine(params string[] paths);

    bool FileExists(string filePath);

    Task<byte[]> ReadAllBytesAsync(string filePath);

    Task WriteAllBytesAsync(string filePath, byte[] bytes);

    string GetFileName(string path);
}
