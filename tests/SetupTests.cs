/*
 * Tests a Setup program both in-process, by loading Setup.exe from the test folder and reaching
 * its private constants and static methods through reflection, and out-of-process, by running it
 * under mono and checking exit codes. Each test registers the temp folders and processes it
 * creates in the two lists, and Dispose kills the processes before deleting the folders. Shortcut
 * retargeting is exercised through a text-file double of the shell link object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using Xunit;

// Reads and writes a link as three plain text lines, in place of Windows' COM shell, which Mono lacks.
public class ShellDouble { public LinkDouble CreateShortcut(string path) { return new LinkDouble(path); } }
public class LinkDouble {
  readonly string path;
  public string TargetPath, WorkingDirectory, IconLocation;
  /// <summary>
  /// The file must already exist with at least three lines (target, working directory, icon), or
  /// indexing throws.
  /// </summary>
  public LinkDouble(string path) { this.path = path; var lines = File.ReadAllLines(path); TargetPath = lines[0]; WorkingDirectory = lines[1]; IconLocation = lines[2]; }
  public void Save() { File.WriteAllLines(path, new[] { TargetPath, WorkingDirectory, IconLocation }); }
}

public class SetupTests : IDisposable {
  static readonly string SetupExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe");
  static readonly Type Setup = Assembly.LoadFrom(SetupExe).GetType("Setup");
  static readonly string Exe = Const<string>("Exe"), Version = Const<string>("Version");
  readonly List<string> temps = new List<string>(); readonly List<Process> processes = new List<Process>();

  /// <summary>
  /// GetRawConstantValue works only on const fields, and the unboxing cast needs T to match the
  /// declared type exactly, so Const&lt;int&gt; on a long constant would throw.
  /// </summary>
  static T Const<T>(string name) { return (T)Setup.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue(); }
  static object Call(string name, params object[] args) {
    // Rethrowing the inner exception lets Assert.Throws see the real type, such as IOException,
    // instead of the reflection wrapper.
    try { return Setup.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
    catch (TargetInvocationException e) { throw e.InnerException; }
  }
  string Temp() { string dir = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); temps.Add(dir); return dir; }
  Process Start(string file, string args, string home = null) {
    var info = new ProcessStartInfo(file, args) { UseShellExecute = false };
    // Pointing HOME at a fresh temp folder keeps the run from seeing the user's own home
    // directory.
    if (home != null) info.EnvironmentVariables["HOME"] = home;
    var process = Process.Start(info); processes.Add(process); return process;
  }
  public void Dispose() {
    // Kill and WaitForExit raise InvalidOperationException when no process is associated; it is
    // swallowed so the remaining cleanup still runs.
    foreach (var process in processes) { try { if (!process.HasExited) process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { } }
    // This runs after the kills because running copies live inside these folders.
    foreach (var dir in temps) Directory.Delete(dir, true);
  }

  [Fact]
  public void VerifyInstallRefusesAnArchiveOfTheRightSizeAndContentButAnotherHash() {
    string root = Temp(), archive = Path.Combine(Temp(), "app.zip"); long size = Const<long>("ArchiveBytes");
    // A zip of just the app, then the same zip again behind a sparse gap that makes it exactly ArchiveBytes long.
    Action<Stream> write = stream => { using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true)) using (var writer = new StreamWriter(zip.CreateEntry(Exe).Open())) writer.Write("app"); };
    var probe = new MemoryStream(); write(probe);
    // Writing past the end extends the file, so the zip ends exactly at size; with a 200-byte
    // probe, writing starts at size - 200. Readers find the central directory at the end, so the
    // archive holds the app entry.
    using (var file = File.Create(archive)) { file.Position = size - probe.Length; write(file); }
    Assert.Equal(size, new FileInfo(archive).Length);
    var setup = Start("mono", $"\"{SetupExe}\" --verify-install \"{root}\" \"{archive}\"");
    Assert.True(setup.WaitForExit(120000));
    Assert.Equal(1, setup.ExitCode);
    // Exit code 1 with an empty root shows the hash check failed before anything was unpacked.
    Assert.Empty(Directory.EnumerateFileSystemEntries(root));
  }

  [Fact]
  public void UnknownArgumentsExitTwo() {
    var setup = Start("mono", $"\"{SetupExe}\" --install");
    Assert.True(setup.WaitForExit(60000));
    Assert.Equal(2, setup.ExitCode);
  }

  [Fact]
  public void WindowShowsTheFailedDownloadAndClosesWithExitOne() {
    var setup = Start("mono", $"\"{SetupExe}\"", Temp());
    // The close button is enabled only after the install fails, so keep clicking it until the window is gone.
    for (int i = 0; i < 60 && !setup.HasExited; i++) {
      var search = new ProcessStartInfo("xdotool", "search --name \"Asenna Minovo MPASSid\"") { UseShellExecute = false, RedirectStandardOutput = true };
      // ReadLine yields the first matching window id, or null while no window is open yet.
      string window; using (var found = Process.Start(search)) { window = found.StandardOutput.ReadLine(); found.WaitForExit(); }
      if (window != null) Start("xdotool", $"mousemove --window {window} 360 107 click 1").WaitForExit();
      setup.WaitForExit(1000);
    }
    Assert.True(setup.HasExited);
    Assert.Equal(1, setup.ExitCode);
  }

  [Fact]
  public void AnOlderRunningCopyBlocksButTheSameVersionDoesNot() {
    string root = Temp();
    Action<string, Action> running = (version, check) => {
      // Copying /bin/sleep under root/version gives a running process with the app's file name
      // inside a versioned folder.
      string exe = Path.Combine(root, version, Exe); Directory.CreateDirectory(Path.GetDirectoryName(exe)); File.Copy("/bin/sleep", exe);
      // The short pause gives the copy time to start before the check looks for it.
      var copy = Start(exe, "60"); Thread.Sleep(300);
      // The finally kills the copy even when the assertion fails, so the second call starts clean.
      try { check(); } finally { copy.Kill(); copy.WaitForExit(); }
    };
    running("1.0.0", () => Assert.Throws<IOException>(() => Call("EnsurePreviousVersionClosed", root)));
    running(Version, () => Call("EnsurePreviousVersionClosed", root));
    // A copy outside root counts only by its config and package files.
    string app = Path.Combine(Temp(), "app"), resources = Path.Combine(app, "resources", "app");
    Directory.CreateDirectory(resources);
    File.WriteAllText(Path.Combine(resources, "package.json"), "{\"main\":\"mpass-main.cjs\",\"version\":\"1.0.0\"}");
    Func<string, bool> recognised = appId => {
      File.WriteAllText(Path.Combine(resources, "app-config.json"), "{\"appId\":\"" + appId + "\",\"url\":\"https://mpass.app-portal.example/\"}");
      // Only app-config.json changes between calls; package.json stays at version 1.0.0.
      return (bool)Call("IsProductionMinovo", root, Path.Combine(app, Exe));
    };
    Assert.True(recognised("fi.minovo.mpassid.windows"));
    Assert.False(recognised("fi.minovo.other"));
  }

  [Fact]
  public void ShortcutsToARecognisedCopyAreRetargetedAndOthersKept() {
    string root = Temp(), links = Temp(), exe = Path.Combine(root, Version, Exe);
    string ours = Path.Combine(links, "Minovo.lnk"), other = Path.Combine(links, "Other.lnk");
    // A link pointing into an older version folder under root, with empty working directory and
    // icon.
    File.WriteAllLines(ours, new[] { Path.Combine(root, "1.0.0", Exe), "", "" });
    File.WriteAllLines(other, new[] { "/usr/bin/other.exe", "/usr/bin", "" });
    Call("RetargetShortcuts", new ShellDouble(), root, exe, new[] { links });
    // The expected icon path is built the same way, with a backslash-joined tail, so it compares
    // as the exact string written.
    Assert.Equal(new[] { exe, Path.GetDirectoryName(exe), Path.Combine(Path.GetDirectoryName(exe), @"resources\app\app-icon.ico") }, File.ReadAllLines(ours));
    Assert.Equal(new[] { "/usr/bin/other.exe", "/usr/bin", "" }, File.ReadAllLines(other));
  }
}
