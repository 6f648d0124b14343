/*
 * Exercises the launcher window class through xUnit and reaches its private members by reflection.
 * Call invokes a method by name and rethrows the inner exception, so assertions see the launcher's
 * own message; Field reads a private field. Each test gets a fresh temporary client folder from
 * Folder, and Window points a new window's root field at it before any method runs. Download tests
 * talk to a one-shot loopback HTTP server from Serve, extraction tests build archives with Zip,
 * and the settings test drives a modal dialog with a timer. Parallel runs are turned off because
 * tests share a registry key, the report file beside the test binaries and the message loop.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests
{
    /// <summary>
    /// Covers every member, public or private, static or instance, so reflection finds the
    /// launcher's non-public methods and fields.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

    static object Call(object target, string name, params object[] args)
    {
        // Invoke wraps whatever the target throws in TargetInvocationException; unwrapping it lets
        // ThrowsAny and the Message checks see the launcher's own exception.
        try { return typeof(CalriTix).GetMethod(name, Any).Invoke(target, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    static T Field<T>(CalriTix window, string name) { return (T)typeof(CalriTix).GetField(name, Any).GetValue(window); }

    // A client folder of its own, with CalriTix.json when json is given.
    static string Folder(string json)
    {
        // The GUID in "N" form (32 hex digits) gives every test its own folder, so files left by
        // one test never reach another.
        string folder = Path.Combine(Path.GetTempPath(), "CalriTix-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        if (json != null) File.WriteAllText(Path.Combine(folder, "CalriTix.json"), json);
        return folder;
    }

    static CalriTix Window(string root)
    {
        var window = new CalriTix();
        // Set before any method is called, so Check, Play and SiteBase read this folder.
        typeof(CalriTix).GetField("root", Any).SetValue(window, root);
        return window;
    }

    [Fact]
    public void StartCreatesTheWindowWithItsArtwork()
    {
        using (var window = new CalriTix())
        {
            Assert.Equal(new Size(1000, 640), window.ClientSize);
            Assert.Equal(new Size(1095, 245), Field<Image>(window, "artwork").Size);
        }
    }

    [Fact]
    public void SelfTestWritesPass()
    {
        string report = Path.Combine(Here, "selftest.txt");
        // Deleting first ensures that the assertion reads a report written by this run.
        File.Delete(report);
        // Main takes a string array; the cast to object keeps params from spreading the array into
        // separate arguments.
        Call(null, "Main", (object)new[] { "--selftest" });
        Assert.StartsWith("PASS:", File.ReadAllText(report));
    }

    [Fact]
    public void CheckRefusesAnHttpManifestUrl()
    {
        using (var window = Window(Folder("{\"manifestUrl\":\"http://localhost/manifest.json\"}")))
        {
            // The task is already complete on return, so the http address is refused without
            // awaiting any network work.
            Assert.True(((Task)Call(window, "Check", false)).IsCompleted);
            Assert.Contains("O endereço de atualização deve usar HTTPS.", Field<Label>(window, "status").Text);
        }
    }

    [Fact]
    public void VerifiedPayloadAcceptsOnlyASignedPayload()
    {
        using (var rsa = new RSACryptoServiceProvider(2048))
        {
            byte[] payload = Encoding.UTF8.GetBytes("{\"build\":7}");
            // The signature covers the bytes of the build 7 text and is reused unchanged in both
            // manifests below.
            string signature = Convert.ToBase64String(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256")));
            // With "{\"build\":8}" the payload no longer matches the signed bytes, so verification
            // must reject it.
            Func<string, string> manifest = text => "{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "\",\"signature\":\"" + signature + "\"}";
            // false exports only the public key, so VerifiedPayload checks with no access to the
            // private key.
            string key = rsa.ToXmlString(false);
            Assert.Equal(payload, (byte[])Call(null, "VerifiedPayload", manifest("{\"build\":7}"), key));
            var refused = Assert.ThrowsAny<Exception>(() => Call(null, "VerifiedPayload", manifest("{\"build\":8}"), key));
            Assert.Equal("A assinatura da atualização não confere.", refused.Message);
        }
    }

    /// <summary>
    /// Keeps only the latest value passed to Report, so a test can check the final percentage.
    /// </summary>
    class LastReport : IProgress<int> { public int Value = -1; public void Report(int value) { Value = value; } }

    // Answers one HTTP request on a loopback port chosen at run time with the given body.
    static string Serve(byte[] body)
    {
        // Port 0 lets the system pick a free port, which LocalEndpoint reports once Start has run.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(() =>
        {
            using (var client = listener.AcceptTcpClient())
            using (var stream = client.GetStream())
            {
                var request = new StringBuilder();
                var buffer = new byte[4096];
                while (!request.ToString().Contains("\r\n\r\n")) request.Append(Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
                // Content-Length is the real body length, and Connection: close ends the exchange
                // after this one response.
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
            // Stops listening after one response, so each Serve address answers a single download.
            listener.Stop();
        });
        // The server never reads the path, so any path would receive the same body.
        return "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/pacote.zip";
    }

    /// <summary>
    /// Yields 64 uppercase hex characters: BitConverter gives pairs such as "AB-CD-…", and removing
    /// the dashes gives "ABCD…".
    /// </summary>
    static string Sha256(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""); }

    [Fact]
    public void DownloadWritesThePublishedPackage()
    {
        // A 300000-byte body; the test checks the written bytes and that the last progress report
        // is 100.
        byte[] body = Encoding.ASCII.GetBytes(new string('x', 300000));
        string file = Path.Combine(Folder(null), "pacote.zip");
        var progress = new LastReport();
        Call(null, "Download", Serve(body), file, (long)body.Length, Sha256(body), progress);
        Assert.Equal(body, File.ReadAllBytes(file));
        Assert.Equal(100, progress.Value);
    }

    [Fact]
    public void DownloadRefusesAWrongHashOrALongerBody()
    {
        byte[] body = Encoding.ASCII.GetBytes("pacote");
        string file = Path.Combine(Folder(null), "pacote.zip");
        // 64 zeros has the length of a SHA-256 hex string but not the body's hash, so only the
        // hash check can refuse it.
        var wrong = Assert.ThrowsAny<Exception>(() => Call(null, "Download", Serve(body), file, (long)body.Length, new string('0', 64), new LastReport()));
        Assert.Equal("O pacote baixado não passou na conferência.", wrong.Message);
        // The hash is right, but the declared size of 3 is smaller than the 6 bytes served, so
        // only the size check can refuse it.
        var longer = Assert.ThrowsAny<Exception>(() => Call(null, "Download", Serve(body), file, 3L, Sha256(body), new LastReport()));
        Assert.Equal("Tamanho do pacote diferente do publicado.", longer.Message);
    }

    static string Zip(params string[] names)
    {
        string zip = Path.Combine(Folder(null), "pacote.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (string name in names) using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(name);
        return zip;
    }

    [Fact]
    public void ExtractRefusesAnIncompleteOrDuplicatedPackage()
    {
        // The archive lacks main.exe, so Extract treats it as incomplete.
        var incomplete = Assert.ThrowsAny<Exception>(() => CalriTix.Extract(Zip("Data/test.txt"), Folder(null)));
        Assert.Equal("O pacote não contém o cliente completo.", incomplete.Message);
        // Data/a.txt and Data/A.txt differ only by letter case, and Extract counts them as
        // duplicates.
        var duplicated = Assert.ThrowsAny<Exception>(() => CalriTix.Extract(Zip("main.exe", "Data/a.txt", "Data/A.txt"), Folder(null)));
        Assert.Equal("Arquivo duplicado no pacote.", duplicated.Message);
    }

    [Fact]
    public void PlayStartsTheGameInItsFolderAndCloses()
    {
        string root = Folder(null), log = Path.Combine(root, "main-started.log");
        // The main.exe beside the test binaries is copied in; the assertion below expects it to
        // log the folder it started in.
        File.Copy(Path.Combine(Here, "main.exe"), Path.Combine(root, "main.exe"));
        using (var window = Window(root))
        {
            window.Show();
            Call(window, "Play");
            // Play must leave the window either disposed or hidden.
            Assert.True(window.IsDisposed || !window.Visible);
        }
        // Polls up to 100 times at 100 ms, about ten seconds, because the started process writes
        // its log on its own schedule.
        for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
        Assert.Contains("started in " + root, File.ReadAllText(log));
    }

    [Fact]
    public void SettingsShowTheStoredValuesAndSaveTheChosenOnes()
    {
        // Seeds known values so the dialog's initial state can be checked: resolution index 5 and
        // WindowMode 0, which the dialog shows as not windowed.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\VoxMu\Config")) { key.SetValue("Resolution", 5, RegistryValueKind.DWord); key.SetValue("WindowMode", 0, RegistryValueKind.DWord); }
        int shownResolution = -1; bool shownWindowed = true;
        using (var window = Window(Folder(null)))
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            // Preferences shows the dialog modally and blocks; the ticks run in the dialog's
            // message loop, find it by its title, record what it shows, choose index 7 and
            // windowed, then click its only button.
            timer.Tick += delegate
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Mu Evroza · Configurações");
                if (box == null) return;
                // Stopping first keeps later ticks from acting on the dialog again.
                timer.Stop();
                var combo = box.Controls.OfType<ComboBox>().Single();
                var windowed = box.Controls.OfType<CheckBox>().Single();
                shownResolution = combo.SelectedIndex; shownWindowed = windowed.Checked;
                combo.SelectedIndex = 7; windowed.Checked = true;
                box.Controls.OfType<Button>().Single().PerformClick();
            };
            timer.Start();
            Call(window, "Preferences");
        }
        Assert.Equal(5, shownResolution);
        Assert.False(shownWindowed);
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\VoxMu\Config"))
        {
            // DWord values come back as int, and a checked windowed box is stored as 1.
            Assert.Equal(7, key.GetValue("Resolution"));
            Assert.Equal(1, key.GetValue("WindowMode"));
        }
    }

    [Fact]
    public void SiteBaseTakesTheManifestHostOrTheFallback()
    {
        using (var configured = Window(Folder("{\"manifestUrl\":\"https://localhost:8443/manifest.json\"}")))
        using (var missing = Window(Folder(null)))
        {
            // The base is the manifest URL's scheme, host and port without its path; with no
            // CalriTix.json a fixed fallback is returned.
            Assert.Equal("https://localhost:8443", Call(configured, "SiteBase"));
            Assert.Equal("https://launcher-site.example", Call(missing, "SiteBase"));
        }
    }
}
