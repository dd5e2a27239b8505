using System.IO.Compression;

/// What is known about a pet package file.
internal sealed class PetPackage
{
    public string FilePath;
    public string Id;
    public string Name;
    public string Version;
    public string Author;
    public string Description;
    /// <summary>
    /// The package file's hash, compared against the marker's Sha to see whether it changed.
    /// </summary>
    public string Sha;
    /// <summary>
    /// Set when the package could not be read.
    /// </summary>
    public string Error;
    public byte[] PreviewPng;
}
