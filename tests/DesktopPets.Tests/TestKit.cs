using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

// Console and the data folder (Store.PetDir under the test's temporary HOME) are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the program's commands in-process, as pet_wp and wp_pet join them, and makes
/// the sheets and pets they work on.</summary>
internal static class Kit
{
    public sealed class Result { public int Code; public string Out, Err; }

    /// <summary>pet_wp with these arguments.</summary>
    public static Result Run(params string[] args) => Capture(() => Cli.Run(args));

    /// <summary>wp_pet with a tool command.</summary>
    public static Result Tool(string command, params string[] args) => Capture(() => Tools.Run(command, args));

    static Result Capture(Func<int> run)
    {
        TextWriter oldOut = Console.Out, oldErr = Console.Error;
        StringWriter o = new StringWriter(), e = new StringWriter();
        Console.SetOut(o);
        Console.SetError(e);
        try { int code = run(); return new Result { Code = code, Out = o.ToString(), Err = e.ToString() }; }
        finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
    }

    /// <summary>Scratch folders of this run, removed when the test process ends.</summary>
    static readonly string scratch = Path.Combine(Path.GetTempPath(), "dp-tests-" + Guid.NewGuid().ToString("N"));

    static Kit()
    {
        // No test reaches the real website: online calls go to a closed port here unless a test
        // starts the stand-in.
        Store.Write("http://127.0.0.1:9/pets/library.json", "library_url");
        EventHandler clean = delegate { try { Directory.Delete(scratch, true); } catch { } };
        AppDomain.CurrentDomain.DomainUnload += clean;
        AppDomain.CurrentDomain.ProcessExit += clean;
    }

    public static string TempDir()
    {
        string dir = Path.Combine(scratch, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Frames per row of the Codex v1 test sheet (rows idle … review).</summary>
    public static readonly int[] CodexFrames = { 6, 8, 8, 4, 5, 8, 6, 6, 6 };

    static readonly Lazy<string> codexPng = new Lazy<string>(() =>
        Sheet(Path.Combine(TempDir(), "codex.png"), 192, 208, 8, CodexFrames));

    /// <summary>A 1536×1872 Codex v1 sheet.</summary>
    public static string CodexPng => codexPng.Value;

    public static Color CellColor(int row, int column) => Color.FromArgb(255, 30 * row % 256, 30 * column, 200);

    /// <summary>A PNG sheet of columns × frames.Length cells; row r has frames[r] cells with a
    /// coloured block standing on the cell's bottom edge, the rest transparent.</summary>
    public static string Sheet(string path, int cw, int ch, int columns, params int[] frames)
    {
        using (var bmp = new Bitmap(cw * columns, ch * frames.Length, PixelFormat.Format32bppArgb))
        {
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                for (int r = 0; r < frames.Length; r++)
                    for (int c = 0; c < frames[r]; c++)
                        using (var brush = new SolidBrush(CellColor(r, c)))
                            g.FillRectangle(brush, c * cw + cw / 4, r * ch + ch / 4, cw / 2, ch - ch / 4);
            }
            bmp.Save(path, ImageFormat.Png);
        }
        return path;
    }

    /// <summary>Imports the Codex sheet as pet <paramref name="id"/> (named "Pet id") and makes
    /// it the active pet.</summary>
    public static string NewPet(string id)
    {
        Result r = Run("import", CodexPng, "--id", id, "--name", "Pet " + id);
        Assert.True(r.Code == 0, r.Err);
        Store.Write(id, "active");
        return PetPack.DirectoryFor(id);
    }

    public static Dictionary<string, object> Manifest(string id) =>
        (Dictionary<string, object>)Json.Parse(File.ReadAllText(Path.Combine(PetPack.DirectoryFor(id), "pet.json")));

    public static Dictionary<string, object> Anim(string id, string name) =>
        J.Obj(J.Get(J.Obj(Manifest(id)["animations"]), name));

    public static Dictionary<string, object> Behaviors(string id) => J.Obj(Manifest(id)["behaviors"]);

    public static string[] Requests() =>
        File.Exists(Store.RequestFile) ? File.ReadAllLines(Store.RequestFile) : new string[0];

    public static void EditManifest(string id, Action<Dictionary<string, object>> change)
    {
        var m = Manifest(id);
        change(m);
        File.WriteAllText(Path.Combine(PetPack.DirectoryFor(id), "pet.json"), Json.Write(m));
    }

    /// <summary>Points the "repo" setting at a fresh folder with a pets_library while the test runs.</summary>
    public static void WithLibrary(Action<string> test)
    {
        string repo = TempDir();
        Directory.CreateDirectory(Path.Combine(repo, "pets_library"));
        Store.Write(repo, "repo");
        try { test(Path.Combine(repo, "pets_library")); }
        finally { Store.Clear("repo"); }
    }
}
