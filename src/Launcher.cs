/*
 * Checks that the process is an elevated administrator and not the local system account, then
 * copies an embedded resource into a fresh folder under the common application data directory.
 * Only two accounts are granted access to that folder. The resource's SHA-256 digest must match a
 * fixed value before it is written to disk. Windows PowerShell then runs the written file, and the
 * launcher waits and returns the child's exit code. The finally block deletes the folder on every
 * path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

/// <summary>
/// Standalone administrator launcher that verifies the embedded PowerShell setup script
/// and runs it in the signed-in administrator's context.
/// </summary>
internal class Launcher
{
    private static int Main()
    {
        // Starts at 1 so that any exception thrown before the child process exits makes Main
        // return a nonzero code.
        int exitCode = 1;
        // Stays null if the checks fail, and Directory.Exists(null) returns false, so the finally
        // block skips deletion.
        string executionRoot = null;
        try
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            bool isAdministrator = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            if (identity.IsSystem || !isAdministrator)
            {
                throw new InvalidOperationException("Run this EXE as administrator on the target user's desktop. Use the separate Datto component for SYSTEM execution.");
            }

            // The "N" format yields 32 hex digits without hyphens, giving each run its own folder
            // name.
            executionRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "PCSetup-EXE-" + Guid.NewGuid().ToString("N"));
            DirectorySecurity directorySecurity = new DirectorySecurity();
            // Blocks inheritance from the parent folder and discards the inherited rules, so only
            // the rules added below apply.
            directorySecurity.SetAccessRuleProtection(true, false);
            // Well-known SIDs for LocalSystem and the builtin Administrators group.
            string[] privilegedSids = { "S-1-5-18", "S-1-5-32-544" };
            foreach (string sid in privilegedSids)
            {
                directorySecurity.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sid),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }
            // The access list is applied as the folder is created, so there is no moment when the
            // folder carries inherited rules.
            Directory.CreateDirectory(executionRoot, directorySecurity);
            string temporaryScript = Path.Combine(executionRoot, "PC-Setup.ps1");

            const string expectedHash = "5553207DB48F999544238FD5DE4B02710B44648B9D0FA2E9AF2CA31A02716108";
            using (Stream scriptStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SetupScript"))
            {
                if (scriptStream == null) { throw new InvalidOperationException("Embedded setup script is missing."); }
                byte[] scriptBytes;
                using (MemoryStream memory = new MemoryStream())
                {
                    scriptStream.CopyTo(memory);
                    scriptBytes = memory.ToArray();
                }

                using (SHA256 sha256 = SHA256.Create())
                {
                    // BitConverter emits uppercase hex pairs joined by hyphens, so stripping them
                    // gives 64 uppercase characters, matching the form of the constant in this
                    // case-sensitive comparison.
                    string actualHash = BitConverter.ToString(sha256.ComputeHash(scriptBytes)).Replace("-", "");
                    if (actualHash != expectedHash)
                    {
                        throw new InvalidOperationException("Embedded script integrity check failed.");
                    }
                }

                // Reached only after the digest matches, so a mismatched resource never reaches
                // the disk.
                File.WriteAllBytes(temporaryScript, scriptBytes);
            }

            string windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // On 64-bit Windows, a 32-bit process has System32 redirected, so Sysnative is used to
            // reach the 64-bit PowerShell; every other combination uses System32 directly.
            string systemFolder = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32";
            string requestedExecutable = Path.Combine(windowsDirectory, systemFolder, "WindowsPowerShell", "v1.0", "powershell.exe");

            Console.WriteLine("PC Setup - standalone administrator edition (packaged 2026-10-17)");
            Console.WriteLine("Verified script: " + temporaryScript);
            Console.WriteLine("Keep this window open until setup finishes. The selection menu opens on the signed-in desktop.");

            ProcessStartInfo processInfo = new ProcessStartInfo(
                requestedExecutable,
                "-NoLogo -NoProfile -ExecutionPolicy Bypass -File \"" + temporaryScript + "\"");
            // Starts the executable directly instead of through the shell, so the child shares
            // this console window.
            processInfo.UseShellExecute = false;
            using (Process process = Process.Start(processInfo))
            {
                process.WaitForExit();
                exitCode = process.ExitCode;
            }

            Console.WriteLine(exitCode == 0
                ? "Setup completed. See the progress window for details."
                : "Setup canceled or failed. Exit code: " + exitCode + ". Review the messages and log paths above.");
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("SETUP LAUNCH FAILED: " + error.Message);
        }
        finally
        {
            // The per-run folder and the script in it are removed whether setup succeeded, failed or threw.
            if (Directory.Exists(executionRoot)) { Directory.Delete(executionRoot, true); }
        }

        // Pauses only when input is interactive, so runs with redirected input return without
        // waiting for Enter.
        if (!Console.IsInputRedirected)
        {
            Console.WriteLine("Press Enter to close this window.");
            Console.ReadLine();
        }

        return exitCode;
    }
}
