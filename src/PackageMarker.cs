using System;

/// The record of what a package installed: which pet, from which file, with which hash
/// and version.
internal sealed class PackageMarker
{
    /// <summary>
    /// The pet id the package installed, which decides whether a later package with the same id is
    /// an update or a PackageConflict.
    /// </summary>
    public string Id;
    public string FileName;
    /// <summary>
    /// The hash of the package file at install time.
    /// </summary>
    public string Sha;
    public string Version;
}

// Raised when a package's pet id already belongs to a pet that is not from a package.
internal sealed class PackageConflict : PetError
{
    public readonly string Id;
    public PackageConflict(string id) :
        base(string.Format("you already have a pet called '{0}' that is not from a package", id))
    {
        Id = id;
    }
}
