/*
 * Starts the point-of-sale executable in the runtime folder beside the launcher, allowing only one
 * boot at a time per install folder. Main first brings an already running copy to the front if one
 * exists. Otherwise it checks every file listed in an embedded manifest, restores any mismatch
 * from a local zip, then starts the executable and waits for a ready-signal file. A start that
 * ends with result 2 is checked and retried once with GPU flags added. Failures go to a per-user
 * log and are shown in a message box.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class PdvLauncher {
    private static readonly string Launcher = Assembly.GetExecutingAssembly().Location;
    private static readonly string Root = Path.GetDirectoryName(Launcher);
    private static readonly string Runtime = Path.Combine(Root, "runtime");
    private static readonly string Executable = Path.Combine(Runtime, "FrontChatPDV.exe");
    private static readonly string Log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FrontChatPDV", "inicializacao.log");
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr handle);

    [STAThread]
    private static int Main(string[] args) {
        try {
            // Hashing the upper-cased root gives each install folder its own mutex name, so paths
            // differing only in case share one lock; the Local\ prefix scopes the lock to the
            // current session.
            using (var mutex = new Mutex(false, "Local\\FrontChatPDV-Boot-" + Hash(Encoding.UTF8.GetBytes(Root.ToUpperInvariant())))) {
                bool owned;
                // An abandoned mutex means the previous holder died without releasing it;
                // ownership is still granted, so boot proceeds. A launcher that cannot take the
                // mutex exits with 0 at once.
                try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
                if (!owned) return 0;
                try {
                    if (ActivateRunningPdv()) return 0;
                    VerifyAndRepair();
                    int result = StartAndMonitor(args, false);
                    // StartAndMonitor returns 0 when ready, 1 for exit code 78, 2 for an early
                    // exit and 3 for a timeout; only 2 earns the graphics-compatibility retry.
                    if (result == 2) {
                        Record("Nova tentativa com compatibilidade gráfica.");
                        VerifyAndRepair();
                        result = StartAndMonitor(args, true);
                    }
                    if (result == 2) throw new InvalidOperationException("O processo encerrou antes de carregar a tela.");
                    if (result == 3) throw new InvalidOperationException("O PDV ainda está executando, mas a tela não confirmou a abertura. Verifique se há um aviso do Windows ou do PDV.");
                    // Only 0 or 1 reaches here, so an exit code 78 from the child ends the
                    // launcher with 1 and no message box.
                    return result;
                } finally { mutex.ReleaseMutex(); }
            }
        } catch (Exception exception) {
            Record(exception.ToString());
            MessageBox.Show("Falha ao iniciar o FrontChat PDV.\n\n" + exception.Message + "\n\nDiagnóstico salvo em\n" + Log, "FrontChat PDV", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static bool ActivateRunningPdv() {
        // A process must match both the name and the exact executable path, so a same-named
        // program from another folder is ignored. A process whose module cannot be read, or that
        // has already exited, is skipped through the empty catches. A match counts even when it
        // has no main window yet.
        foreach (Process process in Process.GetProcessesByName("FrontChatPDV")) {
            using (process) {
                if (process.Id == Process.GetCurrentProcess().Id) continue;
                try {
                    if (!String.Equals(process.MainModule.FileName, Executable, StringComparison.OrdinalIgnoreCase)) continue;
                    if (process.MainWindowHandle != IntPtr.Zero) SetForegroundWindow(process.MainWindowHandle);
                    return true;
                } catch (Win32Exception) {
                } catch (InvalidOperationException) {}
            }
        }
        return false;
    }

    private static void VerifyAndRepair() {
        CheckFolder(Runtime);
        ZipArchive archive = null;
        try {
            using(StreamReader manifest=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("PdvIntegrity"))){
            string row;
            while ((row = manifest.ReadLine()) != null) {
                // Each row is hash, length and relative path separated by tabs. The split is
                // limited to three parts, so a path may itself contain tabs. Hashes must be
                // lowercase hex, because Hex output is compared with plain ==.
                string[] parts = row.Split(new[] { '\t' }, 3);
                string hash = parts[0];
                string relative = parts[2];
                long length = Int64.Parse(parts[1], CultureInfo.InvariantCulture);
                string file = Path.GetFullPath(Path.Combine(Runtime, relative));
                // The full path must stay inside runtime; a relative path like ..\x resolves into
                // the root folder and fails this prefix test.
                if (!file.StartsWith(Runtime + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Caminho inválido no pacote de recuperação.");
                // Every folder from runtime down, and the file itself, must not be a reparse
                // point, so a junction or link cannot redirect where a restored file is written.
                CheckFolder(Path.GetDirectoryName(file));
                CheckReparsePoint(file);
                if (!Valid(file, hash, length)) {
                    string zip = Path.Combine(Root, "reparo-pdv.zip");
                    CheckReparsePoint(zip);
                    // The zip is opened only at the first mismatch and shared by later rows; the
                    // finally block disposes it.
                    if (archive == null) { if (!File.Exists(zip)) throw new IOException("A cópia de recuperação local está ausente. Execute o instalador desta versão sobre a instalação atual."); archive = ZipFile.OpenRead(zip);}                    
                    // Zip entry names use forward slashes, so backslashes from the manifest are
                    // converted before lookup.
                    ZipArchiveEntry entry = archive.GetEntry(relative.Replace('\\', '/'));
                    if (entry == null || entry.Length != length) throw new IOException("Cópia de recuperação inválida para " + relative + ".");
                    Restore(entry, file, hash, length);
                    Record("Arquivo recuperado: " + relative);
                }
            }}
        } finally { if (archive != null) archive.Dispose(); }
    }

    private static void CheckFolder(string folder) {
        // Recurses up through parent folders until it reaches runtime, then checks from runtime
        // downward.
        if (!String.Equals(folder, Runtime, StringComparison.OrdinalIgnoreCase)) CheckFolder(Path.GetDirectoryName(folder));
        CheckReparsePoint(folder);
    }

    private static void CheckReparsePoint(string path) {
        try {
            // A missing path is not an error here; a missing file simply fails Valid and is
            // restored.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("O Windows redirecionou um caminho da instalação. Verifique " + path + ".");
        } catch (FileNotFoundException) {
        } catch (DirectoryNotFoundException) {
        }
    }

    private static bool Valid(string file, string expected, long length) {
        if (!File.Exists(file)) return false;
        using (FileStream stream = File.OpenRead(file))
        using (SHA256 sha = SHA256.Create())
            return stream.Length == length && Hex(sha.ComputeHash(stream)) == expected;
    }

    private static void Restore(ZipArchiveEntry source, string target, string hash, long length) {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // The copy goes to a uniquely named temp file beside the target, so a failed or oversized
        // extraction never touches the live file.
        string temp = target + ".repair-" + Guid.NewGuid().ToString("N");
        try {
            using (Stream input = source.Open())
            using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)) {
                byte[] buffer = new byte[131072];
                long copied = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    copied += read;
                    // Counting bytes stops a zip entry that yields more data than its manifest
                    // length before the excess is written.
                    if (copied > length) throw new IOException("A cópia de recuperação ultrapassou o tamanho esperado.");
                    output.Write(buffer, 0, read);
                }
                // Flushing to disk before validation and the swap means the hash is checked on
                // data actually stored.
                output.Flush(true);
            }
            if (!Valid(temp, hash, length)) throw new IOException("Cópia de recuperação corrompida para " + source.FullName + ".");
            if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private static int StartAndMonitor(string[] args, bool safeGraphics) {
        // The child gets the token through an environment variable and signals readiness with a
        // temp file named from it; a file containing diagnostic is logged differently. The child
        // is polled every 250 ms for up to 40 seconds.
        string token = Guid.NewGuid().ToString("N");
        string signal = Path.Combine(Path.GetTempPath(), "frontchat-pdv-boot-" + token + ".ready");
        var startInfo = new ProcessStartInfo(Executable) { UseShellExecute = false, WorkingDirectory = Root, Arguments = String.Join(" ", args.Select(Quote)) + (safeGraphics ? " --disable-gpu --disable-gpu-compositing" : "") };
        startInfo.EnvironmentVariables["FRONTCHAT_PDV_BOOT_TOKEN"] = token;
        try {
            using (Process process = Process.Start(startInfo)) {
                Stopwatch timer = Stopwatch.StartNew();
                while (timer.Elapsed < TimeSpan.FromSeconds(40)) {
                    if (File.Exists(signal)) { Record(File.ReadAllText(signal) == "diagnostic" ? "Tela de diagnóstico aberta." : "Interface carregada."); return 0; }
                    if (process.WaitForExit(250)) {
                        // The signal is checked again after exit, because the child may write it
                        // just before quitting.
                        if (File.Exists(signal)) return 0;
                        Record("Processo encerrado durante a abertura, codigo " + process.ExitCode);
                        return process.ExitCode == 78 ? 1 : 2;
                    }
                }
                return 3;
            }
        } finally { try { File.Delete(signal); } catch (IOException) {} }
    }

    /// <summary>
    /// Uses Windows argument quoting: backslashes before a quote or the string end are doubled, and
    /// a quote gets one extra backslash. For example, C:\dir\ becomes "C:\dir\\", so the trailing
    /// backslash cannot escape the closing quote.
    /// </summary>
    private static string Quote(string value) { return "\"" + Regex.Replace(value, @"(\\*)(""|$)", m => new string('\\', m.Groups[1].Length * 2 + (m.Groups[2].Value == "\"" ? 1 : 0)) + m.Groups[2].Value) + "\""; }
    private static string Hash(byte[] value) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(value)); }
    private static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }
    private static void Record(string message) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(Log));
            // The log is deleted once it passes 1 MiB. IO and access errors are swallowed so
            // logging can never stop startup.
            if (File.Exists(Log) && new FileInfo(Log).Length > 1048576L) File.Delete(Log);
            File.AppendAllText(Log, DateTime.Now.ToString("o") + " " + message + Environment.NewLine);
        } catch (IOException) {}
        catch (UnauthorizedAccessException) {}
    }
}
