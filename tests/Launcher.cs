using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the launchers' own folder (the test output) and the saved account's folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the launchers' own code in their own folder, the test output, and removes what each test
/// left there.
/// </summary>
public abstract class Launcher : IDisposable
{
    protected static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    protected static readonly string Home = Path.Combine(Path.GetTempPath(), "evrotor-tests-" + Guid.NewGuid().ToString("N"));

    static Launcher()
    {
        // The saved account lives in the local application data folder, which Mono takes from here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
    }

    protected Launcher()
    {
        Dispose();
        Directory.CreateDirectory(Home);
    }

    public void Dispose()
    {
        foreach (var folder in new[] { Path.Combine(Root, ".evrotor"), Path.Combine(Root, "Classic"), Home }) if (Directory.Exists(folder)) Directory.Delete(folder, true);
        foreach (var file in new[] { "Rivalis-Client-20261121.zip", "Rivalis-Client-20261121.zip.evrotor-part", "Evrotor/.instalacion" }) File.Delete(Path.Combine(Root, file));
    }

    protected static string Write(string relative, string text = "x")
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Makes path a symbolic link to a new file.</summary>
    protected static void Link(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var target = Path.Combine(Home, Guid.NewGuid().ToString("N"));
        File.WriteAllText(target, "x");
        using (var link = Process.Start("ln", "-s \"" + target + "\" \"" + path + "\"")) link.WaitForExit();
    }

    protected static object Call(Type type, string method, params object[] args)
    {
        try { return type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args); }
        catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); throw; }
    }

    protected static Form Open(Type type)
    {
        // Awaits in the click handlers come back through this context, which Pump runs.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = (Form)Activator.CreateInstance(type, true);
        form.Show();
        return form;
    }

    protected static T Find<T>(Form form, string text) where T : Control
    {
        return form.Controls.OfType<T>().Single(control => control.Text == text);
    }

    protected static void Pump(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(60); !done() && DateTime.UtcNow < end; Thread.Sleep(20)) Application.DoEvents();
        Assert.True(done());
    }

    /// <summary>Runs a copy of the program, with what it needs beside it, in a new folder.</summary>
    protected static int Verify(string program, params string[] beside)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Home, Guid.NewGuid().ToString("N"))).FullName;
        File.Copy(Path.Combine(Root, program), Path.Combine(folder, program));
        foreach (var file in beside)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
            File.Copy(Path.Combine(Root, file), Path.Combine(folder, file));
        }
        using (var process = Process.Start(new ProcessStartInfo("mono", program + " --verificar") { WorkingDirectory = folder, UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
