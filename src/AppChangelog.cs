/*
 * Reads the release notes for one version from a CHANGELOG.md resource embedded in the assembly.
 * It scans the file line by line and keeps the bullet items under the "## " headings that match
 * the given version. It returns an empty list when the resource is missing or cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

static class AppChangelog
{
    public static List<string> Notes(string version)
    {
        List<string> notes = new List<string>();
        string markdown;
        try
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CHANGELOG.md"))
            {
                // A missing resource gives null rather than an exception, so it is checked here.
                if (stream == null) return notes;
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    markdown = reader.ReadToEnd();
            }
        }
        catch { return notes; }

        bool current = false;
        foreach (string raw in markdown.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            if (line.StartsWith("## "))
            {
                // For example, "## v1.4.0 (notes)" gives "v1.4.0 (notes)", then the first word
                // "v1.4.0", then "1.4.0" once the v is trimmed.
                string header = line.Substring(3).Trim().Split(' ')[0];
                string number = header.TrimStart('v');
                // Each heading resets the flag, so bullets are collected only under headings that
                // compare equal to the version. If several headings match, their bullets are all
                // collected.
                current = AppUpdates.Compare(number, version) == 0;
                continue;
            }
            if (!current) continue;
            // Only bullets count: a -, * or • marker and a space, which are stripped. Other lines,
            // like sub-headings, and bullets that end up empty are dropped.
            string note = line.Trim();
            if (note.Length < 2 || "-*•".IndexOf(note[0]) < 0 || !char.IsWhiteSpace(note[1])) continue;
            note = note.Substring(2).Trim();
            if (note.Length > 0) notes.Add(note);
        }
        return notes;
    }
}
