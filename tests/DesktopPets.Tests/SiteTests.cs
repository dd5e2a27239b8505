/*
 * Drives the online pet_wp commands against a Python site server started from stubs/site/site.py,
 * which picks its own port and works from a data folder each test prepares. WithSite reads the
 * port from the server's first output line and points library_url at it; in its finally block it
 * kills the server, restores the fixed local library_url and clears the account. Data writes the
 * two accounts and a catalog, and Publish packages a pet made away from the installed pets into
 * the data folder as one catalog version. Typed answers console prompts from a queue of functions,
 * so a value such as the last mailed code is computed only when its prompt comes. The tests assert
 * on exit codes, output text, installed package records and the server's own files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>The online jobs of pet_wp (library, pets, account, sharing, app updates), each against
/// the website's stand-in (stubs/site/site.py) started on a free port with a data folder the test
/// makes; the setting library_url points the program at it.</summary>
public class SiteTests
{
    /// <summary>Starts the stand-in on <paramref name="data"/>, points the program at it, runs the
    /// test and then kills the server and forgets the account and the setting.</summary>
    static void WithSite(string data, Action test)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "site", "site.py"))) dir = Path.GetDirectoryName(dir);
        // The arguments are port 0, letting the server choose, and the data folder. Both output
        // streams are redirected so they can be read here.
        var server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "site", "site.py") + "\" 0 \"" + data + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        try
        {
            server.ErrorDataReceived += delegate { };
            // stderr is drained asynchronously into an empty handler, so a full pipe cannot block
            // the server.
            server.BeginErrorReadLine();
            // The server's first stdout line must be the port number; anything else makes
            // int.Parse throw before the test runs.
            Store.Write("http://127.0.0.1:" + int.Parse(server.StandardOutput.ReadLine()) + "/pets/library.json", "library_url");
            test();
        }
        finally
        {
            // Kill throws InvalidOperationException when the server has already exited, and that
            // case is ignored.
            try { server.Kill(); } catch (InvalidOperationException) { }
            Store.Write("http://127.0.0.1:9/pets/library.json", "library_url");
            Store.Clear("account");
        }
    }

    /// <summary>A data folder with the two accounts (Ann signs in with a password, Bo also with an
    /// emailed code) and an optional catalog.json.</summary>
    static string Data(string catalog = "{}")
    {
        string data = Kit.TempDir();
        Directory.CreateDirectory(Path.Combine(data, "pets"));
        File.WriteAllText(Path.Combine(data, "catalog.json"), catalog);
        // The second account has "code": true, so its sign-in also asks for a mailed code after
        // the password.
        File.WriteAllText(Path.Combine(data, "accounts.json"), "[{\"id\": 1, \"name\": \"Ann\", \"email\": \"ann@example.com\", \"password\": \"pw\"}," +
            "{\"id\": 2, \"name\": \"Bo\", \"email\": \"bo@example.com\", \"password\": \"secret\", \"code\": true}]");
        return data;
    }

    /// <summary>Makes pet <paramref name="id"/> elsewhere (not among this computer's pets) and
    /// publishes it to the stand-in's catalog as version <paramref name="version"/> (made from pet
    /// <paramref name="from"/> when the id is taken here).</summary>
    static string Publish(string data, string id, string version, string from = null)
    {
        string maker = Path.Combine(Kit.TempDir(), id);
        // The pet is made among the installed pets and then moved out, so only the catalog copy
        // exists. from supplies a different pet to build from when id is already installed here.
        Directory.Move(Kit.NewPet(from ?? id), maker);
        Store.Clear("active");
        // The package file is named id-version.petpkg in the data folder's pets directory, and its
        // path is returned.
        return Packages.Create(maker, Path.Combine(data, "pets", id + "-" + version + ".petpkg"), id, version, "Zenne", "A test pet");
    }

    /// <summary>
    /// Returns null when no installed package has this id.
    /// </summary>
    static PetPackage Installed(string id) => Packages.List().FirstOrDefault(p => p.Id == id);

    static Kit.Result Typed(Func<string>[] lines, params string[] args)
    {
        TextReader old = Console.In;
        Console.SetIn(new Lines(lines));
        // Console.In is swapped only for this run and restored even if Kit.Run throws.
        try { return Kit.Run(args); }
        finally { Console.SetIn(old); }
    }

    /// <summary>Console input whose lines are made when they are read (a code that was just mailed).</summary>
    sealed class Lines : TextReader
    {
        readonly Queue<Func<string>> queue;
        public Lines(Func<string>[] lines) { queue = new Queue<Func<string>>(lines); }
        /// <summary>
        /// Each function runs only when its line is read. Once the queue is empty ReadLine returns
        /// null, as at end of input.
        /// </summary>
        public override string ReadLine() => queue.Count > 0 ? queue.Dequeue()() : null;
    }

    /// <summary>
    /// Takes the second space-separated word of the last line in mailbox.txt as the code.
    /// </summary>
    static string LastCode(string data) => File.ReadAllLines(Path.Combine(data, "mailbox.txt")).Last().Split(' ')[1];

    [Fact]
    public void LibraryListsTheCatalog()
    {
        string data = Data();
        Publish(data, "s-list", "1.2");
        WithSite(data, delegate
        {
            var r = Kit.Run("library");
            Assert.Equal(0, r.Code);
            Assert.Contains("Pets library: " + PetLibrary.Url, r.Out);
            // One row must carry the id, the name, v1.2 and the get command for it.
            Assert.Matches(@"s-list\s+Pet s-list\s+v1\.2 .*pet_wp get s-list", r.Out);
        });
    }

    [Fact]
    public void GetDownloadsInstallsAndSwitchesOnAPet()
    {
        string data = Data();
        Publish(data, "s-get", "1.0");
        WithSite(data, delegate
        {
            var r = Kit.Run("get", "s-get");
            Assert.True(r.Code == 0, r.Err);
            Assert.Contains("Enabled Pet s-get (s-get v1.0).", r.Out);
            var got = Installed("s-get");
            Assert.True(Packages.IsEnabled(got));
            // The installed package's hash is recognised as coming from the library, and library
            // then marks it with ● and "downloaded".
            Assert.True(SiteAccount.IsLibraryPackage(got.Sha));
            Assert.Matches(@"● s-get .* downloaded", Kit.Run("library").Out);
            Assert.Equal(1, Kit.Run("get", "s-none").Code);
        });
    }

    [Fact]
    public void UpdatePetsReplacesLibraryPetsButNeverTheUsersOwn()
    {
        string data = Data();
        Publish(data, "s-upd", "1.0");
        // The user's own pet, packed and added by the user, with a newer one in the catalog.
        string own = Packages.Create(Kit.NewPet("s-own"), Path.Combine(Kit.TempDir(), "s-own.petpkg"), "s-own", "1.0", null, null);
        Directory.Delete(PetPack.DirectoryFor("s-own"), true);
        Assert.Equal(0, Kit.Run("add-package", own).Code);
        string ownSha = Installed("s-own").Sha;
        // Built from s-own-2 because the id s-own is already installed here.
        Publish(data, "s-own", "2.0", "s-own-2");
        WithSite(data, delegate
        {
            Assert.Equal(0, Kit.Run("get", "s-upd").Code);
            // A newer catalog version appears only after the get, so update-pets has exactly one
            // library pet to replace.
            Publish(data, "s-upd", "1.1", "s-upd-2");
            var r = Kit.Run("update-pets");
            Assert.Equal(0, r.Code);
            Assert.Contains("1 pet(s) updated.", r.Out);
            Assert.Equal("1.1", Installed("s-upd").Version);
            Assert.False(Packages.HasUpdate(Installed("s-upd")));
            // The user's own pet keeps its hash and version despite the newer catalog entry.
            Assert.Equal(ownSha, Installed("s-own").Sha);
            Assert.Equal("1.0", Installed("s-own").Version);
            // A second run finds nothing left to update.
            Assert.Contains("Your pets are all up to date.", Kit.Run("update-pets").Out);
        });
    }

    [Fact]
    public void ADamagedDownloadIsRefused()
    {
        // The catalog marks s-bad as damaged; the get must fail and leave neither a package record
        // nor a pet folder.
        string data = Data("{\"s-bad\": {\"damaged\": true}}");
        Publish(data, "s-bad", "1.0");
        WithSite(data, delegate
        {
            var r = Kit.Run("get", "s-bad");
            Assert.Equal(1, r.Code);
            Assert.Contains("Pet s-bad: the download was damaged on the way", r.Err);
            Assert.Null(Installed("s-bad"));
            Assert.False(Directory.Exists(PetPack.DirectoryFor("s-bad")));
        });
    }

    [Fact]
    public void SignInWithAPasswordAndAccountShowsWhoIsSignedIn()
    {
        WithSite(Data(), delegate
        {
            Assert.Contains("Not signed in.", Kit.Run("account").Out);
            // The email is passed as an argument, so only the password prompt reads the single
            // queued line.
            var wrong = Typed(new Func<string>[] { () => "nope" }, "sign-in", "ann@example.com");
            Assert.Equal(1, wrong.Code);
            Assert.Contains("That email and password don't match an account.", wrong.Err);
            // With no email argument both the email and the password are prompted for.
            var r = Typed(new Func<string>[] { () => "ann@example.com", () => "pw" }, "sign-in");
            Assert.True(r.Code == 0, r.Err);
            Assert.Contains("Signed in as Ann.", r.Out);
            Assert.Contains("Signed in as Ann <ann@example.com> on 127.0.0.1", Kit.Run("account").Out);
        });
    }

    [Fact]
    public void SignInWithAnEmailedCodeAsksAgainAfterAWrongCode()
    {
        string data = Data();
        WithSite(data, delegate
        {
            // The answers are the password, a wrong code, then the code the server mailed.
            // LastCode runs only at that third prompt, after the server has written the mailbox.
            var r = Typed(new Func<string>[] { () => "secret", () => "000000", () => LastCode(data) }, "sign-in", "bo@example.com");
            Assert.True(r.Code == 0, r.Err);
            // The prompts end without a newline, so "Code: " and the retry message run together on
            // one line.
            Assert.Contains("We sent a 6-digit code to bo@example.com. Code: That code isn't right.", r.Out);
            Assert.Contains("Signed in as Bo.", r.Out);
            Assert.Equal("bo@example.com", SiteAccount.Current().Email);
            SiteAccount.SignOut();
            // An empty code gives up.
            var none = Typed(new Func<string>[] { () => "secret", () => "" }, "sign-in", "bo@example.com");
            Assert.Equal(1, none.Code);
            Assert.Null(SiteAccount.Current());
        });
    }

    [Fact]
    public void SignOutForgetsTheAccountAndRevokesTheToken()
    {
        string data = Data();
        WithSite(data, delegate
        {
            CodeChallenge code;
            // The first account has no code step, so the challenge returned through code is not
            // used.
            SiteAccount.SignIn("ann@example.com", "pw", out code);
            Assert.Contains(SiteAccount.Current().Token, File.ReadAllText(Path.Combine(data, "sessions.json")));
            var r = Kit.Run("sign-out");
            Assert.Equal(0, r.Code);
            Assert.Contains("Signed out.", r.Out);
            Assert.Null(SiteAccount.Current());
            // Signing out removes the session on the server, leaving an empty sessions.json
            // object.
            Assert.Equal("{}", File.ReadAllText(Path.Combine(data, "sessions.json")));
            Assert.Contains("Not signed in.", Kit.Run("account").Out);
        });
    }

    [Fact]
    public void ShareOnlineSendsNewPetsAndAgainFindsThemInTheLibrary()
    {
        string data = Data();
        Kit.NewPet("s-mine");
        WithSite(data, delegate
        {
            // Exits 1 while nobody is signed in.
            Assert.Equal(1, Kit.Run("share-online").Code);       // not signed in
            CodeChallenge code;
            SiteAccount.SignIn("ann@example.com", "pw", out code);
            var sent = Kit.Run("share-online");
            Assert.True(sent.Code == 0, sent.Out);
            Assert.Contains("sent for review", sent.Out);
            string review = Path.Combine(data, "review", "s-mine.petpkg");
            Assert.True(File.Exists(review));
            // A pet already sent for review is not sent again by a plain run.
            Assert.Contains("nothing new to share.", Kit.Run("share-online").Out);
            // Accepted into the library: sent again, the site says it is there already.
            File.Copy(review, Path.Combine(data, "pets", "s-mine.petpkg"));
            // Copying the package into the catalog folder makes the site treat it as in the
            // library; --again sends it anyway. The regex accepts the singular and plural wording.
            var again = Kit.Run("share-online", "--again");
            Assert.Equal(0, again.Code);
            Assert.Matches("(1 is|are) already in the library", again.Out);
        });
    }

    [Fact]
    public void AutoShareTurnsOnAndOff()
    {
        WithSite(Data(), delegate
        {
            CodeChallenge code;
            SiteAccount.SignIn("ann@example.com", "pw", out code);
            // Both account output messages show whether new pets are shared automatically or only
            // on request.
            Assert.Equal(0, Kit.Run("auto-share", "off").Code);
            Assert.False(SiteAccount.AutoShare);
            Assert.Contains("only sent when you run: pet_wp share-online", Kit.Run("account").Out);
            Assert.Equal(0, Kit.Run("auto-share", "on").Code);
            Assert.True(SiteAccount.AutoShare);
            Assert.Contains("sent for review automatically", Kit.Run("account").Out);
        });
    }

    [Fact]
    public void CheckUpdateNamesTheNewestVersionOrANewerOneWithItsNotes()
    {
        string data = Data();
        WithSite(data, delegate
        {
            var newest = Kit.Run("check-update");
            Assert.Equal(0, newest.Code);
            // With no releases.json in the data folder, the installed version is reported as the
            // newest.
            Assert.Contains("Desktop Pets 1.4.0 is the newest version.", newest.Out);
            Directory.CreateDirectory(Path.Combine(data, "releases"));
            File.WriteAllText(Path.Combine(data, "releases", "Desktop Pets Setup 1.5.0.exe"), "setup");
            File.WriteAllText(Path.Combine(data, "releases.json"), "[{\"version\": \"1.5.0\", \"file\": \"Desktop Pets Setup 1.5.0.exe\", \"notes\": [\"Pets can swim\"]}," +
                "{\"version\": \"1.4.0\", \"notes\": [\"This one\"]}]");
            var r = Kit.Run("check-update");
            Assert.Equal(0, r.Code);
            // The newer release's notes are listed as bullets; "\r" is removed so the comparison
            // holds with either line ending.
            Assert.Contains("Desktop Pets 1.5.0 is available (you have 1.4.0):\n  • Pets can swim", r.Out.Replace("\r", ""));
            // The newer version is also stored in update_available, which is cleared after
            // WithSite ends so it does not leak into other tests.
            Assert.Equal("1.5.0", Store.Read("update_available"));
        });
        Store.Clear("update_available");
    }
}
