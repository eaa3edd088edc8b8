/*
 * Finds and applies updates of one product. RunPeriodicChecksAsync checks at once, then after each
 * interval, the folder named by CYTEVIO_UPDATE_DIR (a share on the LAN) for the newest
 * "{product}-{version}.zip" above the running version, and copies it into a local staging folder;
 * UpdateReady then tells the windows. No folder set, an unreadable folder or no newer file: nothing
 * happens and the checks go on. ApplyAndRestart unpacks the staged zip over the program's folder,
 * moving the running files aside first (Windows keeps them locked), starts the new program and
 * ends this one.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;

namespace Cytevio.Shared;

public sealed class AppUpdater(string product)
{
    private readonly string _staging = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cytevio", "updates", product);

    /// <summary>Version du programme en cours, « 1.0.0 ».</summary>
    public string CurrentVersion { get; } =
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Archive de mise à jour copiée localement, prête à être appliquée ; null sinon.</summary>
    public string? ReadyPackage { get; private set; }

    /// <summary>Une mise à jour vient d'être préparée ; levé hors du thread de l'interface.</summary>
    public event Action? UpdateReady;

    public async Task RunPeriodicChecksAsync(TimeSpan interval)
    {
        using var timer = new PeriodicTimer(interval);
        do
        {
            try { await Task.Run(Check); }
            catch (Exception) { /* dossier illisible ou copie impossible : on réessaiera */ }
        }
        while (await timer.WaitForNextTickAsync());
    }

    private void Check()
    {
        if (Environment.GetEnvironmentVariable("CYTEVIO_UPDATE_DIR") is not { Length: > 0 } folder)
            return;
        var current = Version.Parse(CurrentVersion);
        var newest = Directory.EnumerateFiles(folder, product + "-*.zip")
            .Select(file => (File: file, Version: Version.TryParse(
                Path.GetFileNameWithoutExtension(file)[(product.Length + 1)..], out var v) ? v : null))
            .Where(u => u.Version != null && u.Version > current)
            .MaxBy(u => u.Version);
        if (newest.File is null)
            return;
        var staged = Path.Combine(_staging, Path.GetFileName(newest.File));
        if (staged == ReadyPackage)
            return;
        Directory.CreateDirectory(_staging);
        File.Copy(newest.File, staged, overwrite: true);
        ReadyPackage = staged;
        UpdateReady?.Invoke();
    }

    public void ApplyAndRestart()
    {
        try
        {
            if (ReadyPackage is not { } package)
                return;
            var appFolder = AppContext.BaseDirectory;
            using (var zip = ZipFile.OpenRead(package))
            {
                foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0))
                {
                    var target = Path.Combine(appFolder, entry.FullName);
                    if (File.Exists(target))
                        File.Move(target, target + ".old", overwrite: true);
                }
            }
            ZipFile.ExtractToDirectory(package, appFolder, overwriteFiles: true);
            File.Delete(package);
        }
        finally
        {
            // Mise à jour posée ou non, le programme redémarre : l'application n'a plus de fenêtre.
            Process.Start(Environment.ProcessPath!);
            Environment.Exit(0);
        }
    }
}
