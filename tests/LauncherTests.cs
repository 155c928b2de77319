/*
 * Runs the built launcher under Mono, either through unshare mapped to pcadmin or directly as
 * root, and checks its exit code and output streams. Every test goes through Run, which starts the
 * process from the stubs folder with a chosen pwsh folder first on PATH. Script holds the
 * PowerShell script's bytes, used to find its embedded copy in the executable and to compare with
 * what a stub pwsh receives.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Starts the built PCSetup.exe under Mono the way the README does and checks what it reports.
/// </summary>
public class LauncherTests
{
    /// <summary>
    /// Climbs four folders up from the test output folder to the root that holds src, stubs and
    /// .tools.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    private static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/PCSetup.exe");
    private static readonly byte[] Script = File.ReadAllBytes(Path.Combine(Root, "src/PC-Setup.ps1"));

    // As the administrator (unshare as in the README) or as plain root, Mono's SYSTEM;
    // input is redirected so the launcher does not wait for Enter.
    private static (int Code, string Out, string Err) Run(bool administrator, string exe = null, string pwshFolder = null)
    {
        ProcessStartInfo info = new ProcessStartInfo(administrator ? "unshare" : "mono")
        {
            WorkingDirectory = Path.Combine(Root, "stubs"),
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        if (administrator)
        {
            foreach (string argument in new[] { "--user", "--map-user=pcadmin", "--map-group=root", "mono" }) { info.ArgumentList.Add(argument); }
        }
        info.ArgumentList.Add(exe ?? Exe);
        // Putting this folder first makes its pwsh the one the launcher finds, ahead of any
        // installed copy.
        info.Environment["PATH"] = (pwshFolder ?? Path.Combine(Root, ".tools")) + ":" + Environment.GetEnvironmentVariable("PATH");
        using Process process = Process.Start(info);
        process.StandardInput.Close();
        // Standard error drains in the background while standard output is read, so neither pipe
        // can fill up and stall the child.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    [Fact]
    public void AdministratorRunsVerifiedScript()
    {
        var (code, output, _) = Run(administrator: true);

        Assert.Equal(0, code);
        Assert.Contains("Setup completed.", output);
        // Exactly one line must carry the prefix; Substring(17) drops the 17 characters of
        // "Verified script: ", leaving the path whose folder the script must report.
        string script = output.Split('\n').Single(line => line.StartsWith("Verified script: ")).Substring(17).Trim();
        Assert.Contains("PC-Setup.ps1 running as pcadmin in " + Path.GetDirectoryName(script), output);
    }

    [Fact]
    public void SystemIsRefused()
    {
        var (code, output, error) = Run(administrator: false);

        Assert.Equal(1, code);
        Assert.Contains("SETUP LAUNCH FAILED: Run this EXE as administrator", error);
        Assert.DoesNotContain("Verified script:", output);
    }

    [Fact]
    public void TamperedScriptIsRefused()
    {
        byte[] exe = File.ReadAllBytes(Exe);
        // Finds where the script's raw bytes sit inside the executable; First throws, failing the
        // test, if they are not there.
        int start = Enumerable.Range(0, exe.Length - Script.Length).First(i => exe.AsSpan(i, Script.Length).SequenceEqual(Script));
        // Flipping the low bit of one embedded script byte must make the launcher's integrity
        // check fail.
        exe[start + 2] ^= 1;
        string tampered = Path.Combine(Directory.CreateTempSubdirectory().FullName, "PCSetup.exe");
        File.WriteAllBytes(tampered, exe);

        var (code, output, error) = Run(administrator: true, exe: tampered);

        Assert.Equal(1, code);
        Assert.Contains("Embedded script integrity check failed.", error);
        Assert.DoesNotContain("Verified script:", output);
    }

    [Fact]
    public void PowerShellGetsVerifiedScriptAndExitCodeIsPassedOn()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string pwsh = Path.Combine(folder, "pwsh");
        // Keeps a copy of the -File script, as the launcher removes its folder after the run.
        File.WriteAllText(pwsh, $"#!/bin/sh\ncp \"$6\" {folder}/script\nexit 7\n");
        File.SetUnixFileMode(pwsh, UnixFileMode.UserRead | UnixFileMode.UserExecute);

        var (code, output, _) = Run(administrator: true, pwshFolder: folder);

        Assert.Equal(7, code);
        Assert.Contains("Setup canceled or failed. Exit code: 7.", output);
        // The file pwsh received must match the source script byte for byte.
        Assert.Equal(Script, File.ReadAllBytes(Path.Combine(folder, "script")));
    }
}
