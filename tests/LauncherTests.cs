using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using BraroNix;
using Xunit;

// Each test starts a fresh copy of the built BraroNix.exe under mono against stubs/appsaccess.py on a free port.
public class LauncherTests : IDisposable
{
    const string Param = "appcode=demo&did=d1&code=c1&aid=a1";
    static readonly string Build = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Stubs = Path.GetFullPath(Path.Combine(Build, "..", "..", "..", "..", "stubs"));
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly List<string> asked = new List<string>();
    readonly int port;
    Process server, launcher;

    public LauncherTests()
    {
        foreach (string folder in new[] { "launcher", "app", "update" })
        {
            Directory.CreateDirectory(Path.Combine(dir, folder));
        }
        foreach (string file in Directory.GetFiles(Build))
        {
            File.Copy(file, Path.Combine(dir, "launcher", Path.GetFileName(file)));
        }
        File.Copy(Path.Combine(Build, "DemoApp.exe"), Path.Combine(dir, "app", "DemoApp.exe"));
        File.Copy(Path.Combine(Build, "DemoApp.exe"), Path.Combine(dir, "update", "BraroNix.exe"));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string config = Launcher("BraroNix.exe.config");
        File.WriteAllText(config, File.ReadAllText(config).Replace("https://appsaccess.example:9443/", "http://127.0.0.1:" + port + "/"));
    }

    public void Dispose()
    {
        foreach (Process process in new[] { launcher, server })
        {
            if (process != null && !process.HasExited) { process.Kill(); }
        }
        Directory.Delete(dir, true);
    }

    string Launcher(params string[] path) => Path.Combine(dir, "launcher", Path.Combine(path));

    string Asked { get { lock (asked) { return string.Join("\n", asked); } } }

    void StartServer(params string[] options)
    {
        var info = new ProcessStartInfo("python3", Path.Combine(Stubs, "appsaccess.py") + " " + port + " --app demo 示例应用 DemoApp.exe 3 " + Path.Combine(dir, "app") + " " + string.Join(" ", options))
        { UseShellExecute = false, RedirectStandardOutput = true };
        server = Process.Start(info);
        server.OutputDataReceived += (sender, e) => { lock (asked) { if (e.Data != null) { asked.Add(e.Data); } } };
        server.BeginOutputReadLine();
        Assert.True(Until(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }));
    }

    Process Launch(string param)
    {
        var info = new ProcessStartInfo("mono", "BraroNix.exe" + (param == null ? "" : " \"" + param + "\""))
        { UseShellExecute = false, WorkingDirectory = Launcher() };
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        info.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        return launcher = Process.Start(info);
    }

    static void Click(string window)
    {
        var xdotool = Process.Start(new ProcessStartInfo("timeout", "20 xdotool search --sync --onlyvisible --name ^" + window + "$ mousemove --window %1 5 5 click 1") { UseShellExecute = false });
        xdotool.WaitForExit();
        Assert.Equal(0, xdotool.ExitCode);
    }

    static bool Until(Func<bool> done)
    {
        for (int i = 0; i < 300 && !done(); i++) { Thread.Sleep(100); }
        return done();
    }

    [Fact]
    public void NoParameterGreetsAndEnds()
    {
        StartServer();
        Process process = Launch(null);
        Click("OK");
        Assert.True(process.WaitForExit(20000));
        Assert.Equal("", Asked);
    }

    [Fact]
    public void MissingAppIsDownloadedInstalledAndStarted()
    {
        StartServer();
        Assert.True(Launch(Param).WaitForExit(30000));
        Assert.Equal("3", File.ReadAllText(Launcher("demo", "FENSAVANSoftApp.ver")));
        Assert.True(Until(() => File.Exists(Launcher("demo", "started.txt"))));
        Assert.Equal("did=d1&code=c1&ai=a1&aid=a1", File.ReadAllText(Launcher("demo", "started.txt")).Trim());
        Assert.Contains("/zip/demo.zip", Asked);
    }

    [Fact]
    public void InstalledAppAtServerVersionStartsWithoutDownload()
    {
        Directory.CreateDirectory(Launcher("demo"));
        File.Copy(Path.Combine(dir, "app", "DemoApp.exe"), Launcher("demo", "DemoApp.exe"));
        File.WriteAllText(Launcher("demo", "FENSAVANSoftApp.ver"), "3");
        StartServer();
        Assert.True(Launch(Param).WaitForExit(30000));
        Assert.True(Until(() => File.Exists(Launcher("demo", "started.txt"))));
        Assert.DoesNotContain("/zip/", Asked);
    }

    [Fact]
    public void UnknownAppCodeShowsServerErrorAndInstallsNothing()
    {
        StartServer();
        var settings = (ApplicationSettingsBase)typeof(Form1).Assembly.GetType("BraroNix.Properties.Settings").GetProperty("Default").GetValue(null);
        settings["ServerUrl"] = "http://127.0.0.1:" + port + "/api/v1/braronix/appcode/";
        using (var form = new Form1(new[] { "appcode=nope&did=d1&code=c1&aid=a1" }))
        {
            form.Show();
            Control label = form.Controls["label2"];
            Assert.True(Until(() => { Application.DoEvents(); return label.Text.StartsWith("应用不存在"); }));
            Assert.Equal("应用不存在：nope", label.Text);
        }
        Assert.False(Directory.Exists(Path.Combine(Application.StartupPath, "nope")));
    }

    [Fact]
    public void LauncherUpdateKeepsOldExeAndRestartsNewOne()
    {
        byte[] old = File.ReadAllBytes(Launcher("BraroNix.exe"));
        StartServer("--launcher 15 " + Path.Combine(dir, "update"));
        Assert.True(Launch(Param).WaitForExit(30000));
        Assert.Equal(old, File.ReadAllBytes(Launcher("BraroNix.old")));
        Assert.True(Until(() => File.Exists(Launcher("started.txt"))));
        Assert.Equal(Param, File.ReadAllText(Launcher("started.txt")).Trim());
    }

    [Fact]
    public void LauncherUpdateWithWrongMd5MovesNothing()
    {
        byte[] old = File.ReadAllBytes(Launcher("BraroNix.exe"));
        StartServer("--launcher 15 " + Path.Combine(dir, "update") + " 0123456789abcdef0123456789abcdef");
        Process process = Launch(Param);
        Assert.True(Until(() => Asked.Contains("/zip/BraroNix.zip")));
        Thread.Sleep(3000);
        Assert.False(process.HasExited);
        Assert.False(File.Exists(Launcher("BraroNix.old")));
        Assert.Equal(old, File.ReadAllBytes(Launcher("BraroNix.exe")));
    }

    [Fact]
    public void CloseLabelEndsProgram()
    {
        StartServer();
        Process process = Launch("appcode=nope&did=d1&code=c1&aid=a1");
        Click("X");
        Assert.True(process.WaitForExit(20000));
        Assert.Equal(143, process.ExitCode);
    }
}
