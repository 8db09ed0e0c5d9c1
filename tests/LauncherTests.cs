/*
 * Runs the launcher end to end under mono against a private copy of the build output, then checks
 * its exit code, its log and the command lines of the processes it left running. The constructor
 * fills a fresh temporary root, and tests damage files there before calling Run. Dispose kills
 * everything started from that root and then deletes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

// Runs the built launcher with mono, as its users run it, in a copy of the build output with its own HOME.
public sealed class LauncherTests : IDisposable {
    private static readonly string Build = typeof(LauncherTests).Assembly.GetCustomAttribute<AssemblyMetadataAttribute>().Value;
    /// <summary>
    /// Created per test instance, so each test works on its own files, log and processes.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("pdv-launcher-").FullName;
    private string Runtime => Path.Combine(root, "runtime");
    private string Exe => Path.Combine(Runtime, "FrontChatPDV.exe");
    private string Log => Path.Combine(root, "home", ".local", "share", "FrontChatPDV", "inicializacao.log");

    public LauncherTests() {
        foreach (string file in Directory.GetFiles(Build, "*", SearchOption.AllDirectories)) {
            string target = Path.Combine(root, Path.GetRelativePath(Build, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Log));
    }

    public void Dispose() {
        // Kills before deleting so nothing started from root outlives its folder;
        // ArgumentException means the process already exited.
        foreach (var started in Started()) try { Process.GetProcessById(started.Id).Kill(); } catch (ArgumentException) {}
        Directory.Delete(root, true);
    }

    private int Run(bool display, params string[] args) {
        var start = new ProcessStartInfo("mono") { ArgumentList = { Path.Combine(root, "FrontChatPDV.exe") } };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = Path.Combine(root, "home");
        // Without XDG_DATA_HOME the log lands under HOME/.local/share, which is where Log points.
        start.Environment.Remove("XDG_DATA_HOME");
        if (!display) start.Environment.Remove("DISPLAY");
        using (Process launcher = Process.Start(start)) {
            Assert.True(launcher.WaitForExit(60000));
            return launcher.ExitCode;
        }
    }

    // The launcher and stand-in started from this test's folder, found by their command lines.
    private IEnumerable<(int Id, string Line)> Started() {
        // Each numeric /proc entry is a process; its cmdline file holds the arguments split by NUL
        // bytes.
        foreach (string folder in Directory.GetDirectories("/proc").Where(f => Path.GetFileName(f).All(char.IsDigit))) {
            string line;
            try { line = File.ReadAllText(Path.Combine(folder, "cmdline")); } catch (IOException) { continue; }
            if (line.Contains(root)) yield return (int.Parse(Path.GetFileName(folder)), line);
        }
    }

    /// <summary>
    /// Keeps the text after each line's first space.
    /// </summary>
    private string[] Messages() => File.ReadAllLines(Log).Select(line => line.Substring(line.IndexOf(' ') + 1)).ToArray();

    [Fact]
    public void StartsThePdvWithTheUsersArgumentsAndRestartsALogPastOneMebibyte() {
        // 1048577 bytes, just over one mebibyte, so the launcher must restart the log.
        File.WriteAllText(Log, new string('x', 1048576) + "\n");
        Assert.Equal(0, Run(true, "um", "dois tres"));
        Assert.Equal(new[] { "Interface carregada." }, Messages());
        Assert.Contains("\0um\0dois tres\0", Started().Single().Line);
    }

    [Fact]
    public void RestoresDamagedAndMissingRuntimeFilesFromTheZip() {
        File.WriteAllText(Log, "anterior\n");
        string pdb = Path.Combine(Runtime, "FrontChatPDV.pdb");
        byte[] exe = File.ReadAllBytes(Exe), symbols = File.ReadAllBytes(pdb);
        File.WriteAllBytes(Exe, new byte[exe.Length]);
        File.Delete(pdb);
        Assert.Equal(0, Run(true));
        Assert.Equal(exe, File.ReadAllBytes(Exe));
        Assert.Equal(symbols, File.ReadAllBytes(pdb));
        string[] messages = Messages();
        // The recovery lines are sorted because their order is not fixed; "anterior" stays first
        // since a small log is kept.
        Assert.Equal(new[] { "anterior", "Arquivo recuperado: FrontChatPDV.exe", "Arquivo recuperado: FrontChatPDV.pdb", "Interface carregada." },
            messages[..1].Concat(messages[1..3].Order()).Concat(messages[3..]));
    }

    [Fact]
    public void RefusesRepairsItCannotTrustWithoutStartingThePdv() {
        byte[] exe = File.ReadAllBytes(Exe), damaged = new byte[exe.Length];
        File.WriteAllBytes(Exe, damaged);
        void Refused(string expected) {
            File.Delete(Log);
            Assert.NotEqual(0, Run(false));
            string log = File.ReadAllText(Log);
            Assert.Contains(expected, log);
            Assert.DoesNotContain("Processo encerrado", log);
        }
        void ZipEntry(byte[] content) {
            using (ZipArchive zip = ZipFile.Open(Path.Combine(root, "reparo-pdv.zip"), ZipArchiveMode.Update)) {
                zip.GetEntry("FrontChatPDV.exe").Delete();
                using (Stream entry = zip.CreateEntry("FrontChatPDV.exe").Open()) entry.Write(content);
            }
        }
        // An entry one byte longer than the real file is rejected as invalid.
        ZipEntry(new byte[exe.Length + 1]);
        Refused("Cópia de recuperação inválida para FrontChatPDV.exe");
        // Same length but wrong bytes: rejected as corrupted.
        ZipEntry(Enumerable.Repeat((byte)1, exe.Length).ToArray());
        Refused("Cópia de recuperação corrompida para FrontChatPDV.exe");
        Assert.Equal(damaged, File.ReadAllBytes(Exe));
        Assert.Empty(Directory.GetFiles(Runtime, "*.repair-*"));
        File.Delete(Path.Combine(root, "reparo-pdv.zip"));
        Refused("A cópia de recuperação local está ausente");
        File.Move(Exe, Path.Combine(root, "elsewhere.exe"));
        // Replaces the exe with a symbolic link to a file outside runtime.
        File.CreateSymbolicLink(Exe, Path.Combine(root, "elsewhere.exe"));
        Refused("O Windows redirecionou um caminho");
    }

    [Fact]
    public void RetriesOnceWithSafeGraphicsWhenThePdvClosesWhileOpening() {
        Assert.NotEqual(0, Run(false));
        string[] messages = Messages();
        Assert.StartsWith("Processo encerrado durante a abertura, codigo", messages[0]);
        Assert.Equal("Nova tentativa com compatibilidade gráfica.", messages[1]);
        Assert.StartsWith("Processo encerrado durante a abertura, codigo", messages[2]);
        Assert.Equal("System.InvalidOperationException: O processo encerrou antes de carregar a tela.", messages[3]);
    }
}
