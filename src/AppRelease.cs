using System.Collections.Generic;

// A published build of the app.
internal sealed class AppRelease
{
    public string Version;
    public string Url;
    public string Sha256;
    public string Date;
    public long Size;
    public bool Critical;
    /// <summary>
    /// Only the list's contents change; readonly keeps the list itself from being replaced.
    /// </summary>
    public readonly List<string> Notes = new List<string>();
}
