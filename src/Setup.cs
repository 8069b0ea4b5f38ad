/*
 * Installs a desktop application for the current user by downloading a fixed-size archive,
 * checking its SHA-256, extracting it into a versioned folder under the user's local Programs
 * directory, then launching it and updating shortcuts. The GUI path runs the install on a worker
 * thread after the window is shown and reports progress back to the label. A command-line mode
 * runs the same install logic without UI. Work happens in a throwaway transaction folder that is
 * deleted afterwards, whether the install succeeds or fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

static class Setup {
  const string DisplayName = "Minovo MPASSid";
  /// <summary>
  /// Version names the target subfolder, so two builds sharing this value must ship identical key
  /// files.
  /// </summary>
  const string Exe = "Minovo-MPASSid.exe"; const string Version = "1.1.26";
  const string ArchiveUrl = "https://mpass.app-portal.example/download/Minovo-MPASSid-Windows-1.1.26.zip";
  const string ArchiveHash = "C685ECE076399C7594B78773B7A0D5709EDE7701F60B321585AE5AF6795484D6";
  /// <summary>
  /// Exact expected archive length, checked during download and again before hashing.
  /// </summary>
  const long ArchiveBytes = 162642477;

  [STAThread]
  static int Main(string[] args) {
    // Headless mode: args[1] is the install root and an optional args[2] is a local archive used
    // instead of downloading; exit code 0 means success and 1 means any failure.
    if ((args.Length == 2 || args.Length == 3) && args[0] == "--verify-install") {
      try { Install(Path.GetFullPath(args[1]), _ => { }, args.Length == 3 ? Path.GetFullPath(args[2]) : null); return 0; }
      catch { return 1; }
    }
    // Any other argument list is rejected with exit code 2 and no window is shown.
    if (args.Length > 0) return 2;
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    var window = new Form { Text = "Asenna Minovo MPASSid", ClientSize = new System.Drawing.Size(420, 132), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen };
    var status = new Label { Left = 20, Top = 18, Width = 380, Height = 44, Text = "Valmistellaan Sinuhen asennusta..." };
    var progress = new ProgressBar { Left = 20, Top = 68, Width = 380, Height = 18, Style = ProgressBarStyle.Marquee };
    var close = new Button { Text = "Sulje", Left = 320, Top = 96, Width = 80, Enabled = false };
    close.Click += (_, __) => window.Close();
    window.Controls.AddRange(new Control[] { status, progress, close });
    int exitCode = 0; bool installing = true;
    // While installing is true, every close attempt is cancelled, so the user cannot dismiss the
    // window mid-install.
    window.FormClosing += (_, e) => { if (installing) e.Cancel = true; };
    window.Shown += async (_, __) => {
      try {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", DisplayName);
        // Runs before any download so the user is told to close an older running copy before time
        // is spent.
        EnsurePreviousVersionClosed(root);
        // Progress<T> is created on the UI thread, so Report calls from the worker thread are
        // posted back there before touching the label.
        IProgress<string> reporter = new Progress<string>(message => status.Text = message);
        // After the await, execution resumes on the UI thread, where the shortcut COM calls are
        // made.
        string exe = await Task.Run(() => Install(root, reporter.Report)); UpdateShortcuts(root, exe);
        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
        // installing is cleared first; otherwise the FormClosing handler would cancel this Close.
        installing = false; window.Close();
      } catch (Exception exception) {
        // On failure the window stays open with the message and an enabled close button, and Main
        // returns 1.
        installing = false; exitCode = 1; progress.Visible = false; status.Text = "Asennus keskeytyi. " + exception.Message; close.Enabled = true;
      }
    };
    Application.Run(window); return exitCode;
  }

  static string Install(string root, Action<string> progress, string localArchive = null) {
    Directory.CreateDirectory(root);
    // A fresh GUID per run keeps concurrent setups from sharing a staging folder.
    string target = Path.Combine(root, Version), transaction = Path.Combine(root, ".setup-" + Guid.NewGuid().ToString("N")), stage = Path.Combine(transaction, "app");
    Directory.CreateDirectory(transaction);
    try {
      progress("Ladataan Windows-sovellusta...");
      string archive = Path.Combine(transaction, "app.zip");
      if (localArchive == null) Download(archive); else File.Copy(localArchive, archive);
      // The cheap length check runs before hashing the whole file.
      if (new FileInfo(archive).Length != ArchiveBytes || Hash(archive) != ArchiveHash) throw new IOException("Asennuspaketin tarkiste ei täsmää.");
      progress("Asennetaan Minovo MPASSid..."); ZipFile.ExtractToDirectory(archive, stage);
      if (!File.Exists(Path.Combine(stage, Exe))) throw new IOException("Sovellustiedosto puuttuu paketista.");
      // Directory.Move fails with IOException when target already exists, which leads to the
      // identity check below.
      try { Directory.Move(stage, target); }
      catch (IOException) {
        // A concurrent setup may create the same version first. Reuse only exact file identity.
        if (!Directory.Exists(target)) throw;
        // Only these four files are compared; any other differences between the existing and
        // staged trees are not checked.
        foreach (string file in new[] { Exe, @"resources\app\mpass-main.cjs", @"resources\app\app-config.json", @"resources\app\package.json" }) {
          string existing = Path.Combine(target, file), packaged = Path.Combine(stage, file);
          if (!File.Exists(existing) || Hash(existing) != Hash(packaged)) throw new IOException("Samalla versionumerolla on jo eri asennus.");
        }
      }
      // The finally below deletes the staging folder, including the unused staged copy when the
      // move failed; cleanup errors are ignored so they cannot mask the result.
      return Path.Combine(target, Exe);
    } finally { try { Directory.Delete(transaction, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
  }

  static void Download(string archive) {
    // Redirects are refused, so anything other than a direct 200 response fails.
    var request = (HttpWebRequest)WebRequest.Create(ArchiveUrl); request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
    using (var response = (HttpWebResponse)request.GetResponse()) using (Stream input = response.GetResponseStream()) using (FileStream output = File.Create(archive)) {
      if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Lataus ei ole saatavilla.");
      var buffer = new byte[131072]; long written = 0; int read;
      while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
        // Counting before writing aborts as soon as the stream exceeds the expected size, without
        // writing the excess chunk.
        written += read; if (written > ArchiveBytes) throw new IOException("Latauksen koko ei täsmää."); output.Write(buffer, 0, read);
      }
      if (written != ArchiveBytes) throw new IOException("Lataus jäi kesken. Yritä uudelleen.");
    }
  }
  /// <summary>
  /// Produces uppercase hex without dashes, the same format as ArchiveHash, so plain string
  /// equality works.
  /// </summary>
  static string Hash(string file) { using (var stream = File.OpenRead(file)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); }
  /// <summary>
  /// Accepts a path to the application's executable either inside a version folder under root or in
  /// any folder on a fixed drive whose bundled config and package files match the expected
  /// identity.
  /// </summary>
  static bool IsProductionMinovo(string root, string executable) {
    if (string.IsNullOrEmpty(executable) || !string.Equals(Path.GetFileName(executable), Exe, StringComparison.OrdinalIgnoreCase) || !Path.IsPathRooted(executable)) return false;
    string appRoot = Path.GetDirectoryName(Path.GetFullPath(executable)), parent = Path.GetDirectoryName(appRoot);
    Version version;
    if (string.Equals(parent, Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase) && System.Version.TryParse(Path.GetFileName(appRoot), out version) && version.Build >= 0 && version.Revision < 0) return true;
    try {
      // Paths on removable or network drives are never recognized through the config check.
      if (new DriveInfo(Path.GetPathRoot(appRoot)).DriveType != DriveType.Fixed) return false;
      var json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 65536 };
      string resources = Path.Combine(appRoot, @"resources\app");
      var config = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(Path.Combine(resources, "app-config.json")));
      var package = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(Path.Combine(resources, "package.json")));
      object appId, url, main, packageVersion;
      // The url value is compared after trailing slashes are trimmed, so an address with or
      // without a final slash both match.
      return config != null && config.TryGetValue("appId", out appId) && appId as string == "fi.minovo.mpassid.windows"
        && config.TryGetValue("url", out url) && (url as string ?? "").TrimEnd('/') == "https://mpass.app-portal.example"
        && package != null && package.TryGetValue("main", out main) && main as string == "mpass-main.cjs"
        && package.TryGetValue("version", out packageVersion) && System.Version.TryParse(packageVersion as string, out version) && version.Build >= 0 && version.Revision < 0;
    } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; } catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; }
  }
  /// <summary>
  /// Throws if any running process with the application's name belongs to a recognized install
  /// other than the exact version being installed.
  /// </summary>
  static void EnsurePreviousVersionClosed(string root) {
    string currentExe = Path.Combine(root, Version, Exe);
    foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe))) using (process) {
      // Processes whose module path cannot be read, for example ones that exited or are protected,
      // are skipped.
      string file; try { file = process.MainModule.FileName; } catch (System.ComponentModel.Win32Exception) { continue; } catch (InvalidOperationException) { continue; }
      if (IsProductionMinovo(root, file) && !string.Equals(file, currentExe, StringComparison.OrdinalIgnoreCase)) throw new IOException("Sulje aiempi Minovo-versio ja avaa asennusohjelma uudelleen.");
    }
  }
  // Taskbar and desktop shortcuts can survive folder upgrades without being regenerated. Retarget only verified Minovo shortcuts.
  static void UpdateShortcuts(string root, string exe) {
    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
    string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
    // The Start Menu shortcut is always written, creating it if absent.
    WriteShortcut(shell, Path.Combine(programs, "Minovo MPASSid.lnk"), exe);
    // Existing shortcuts in these folders are rewritten only when their current target passes
    // IsProductionMinovo.
    RetargetShortcuts(shell, root, exe, new[] {
      programs, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar")
    });
  }
  static void RetargetShortcuts(dynamic shell, string root, string exe, string[] folders) {
    foreach (string folder in folders) {
      if (!Directory.Exists(folder)) continue;
      try {
        foreach (string link in Directory.EnumerateFiles(folder, "*.lnk")) {
          dynamic shortcut = shell.CreateShortcut(link);
          if (!IsProductionMinovo(root, (string)shortcut.TargetPath)) continue;
          WriteShortcut(shell, link, exe);
        }
      } catch (UnauthorizedAccessException) {
      } catch (System.Runtime.InteropServices.COMException) {
      }
    }
  }
  static void WriteShortcut(dynamic shell, string link, string exe) {
    // CreateShortcut loads an existing .lnk or starts a new one; Save writes it to link.
    dynamic shortcut = shell.CreateShortcut(link);
    shortcut.TargetPath = exe;
    shortcut.WorkingDirectory = Path.GetDirectoryName(exe);
    // The icon path is derived from the working directory just set, i.e. the version folder.
    shortcut.IconLocation = Path.Combine(shortcut.WorkingDirectory, @"resources\app\app-icon.ico");
    shortcut.Save();
  }
}
