/*
 * Checks that the update folder's newest zip above the running version is staged and reported
 * ready, and that an equal or older one is not.
 */
using Cytevio.Shared;

namespace Cytevio.Tests;

public class AppUpdaterTests
{
    [Fact]
    public async Task PeriodicChecks_StageOnlyANewerZip()
    {
        // The updater is pointed at a fresh temporary folder through an environment variable,
        // which is set before the updater is built.
        var folder = Directory.CreateTempSubdirectory("cytevio-updates-").FullName;
        Environment.SetEnvironmentVariable("CYTEVIO_UPDATE_DIR", folder);
        // A random product name keeps these zip names apart from any other package names that
        // could appear in the same folder.
        var product = "test" + Guid.NewGuid().ToString("N");
        var updater = new AppUpdater(product);
        var current = Version.Parse(updater.CurrentVersion);
        var ready = new TaskCompletionSource();
        updater.UpdateReady += () => ready.TrySetResult();
        // One zip at exactly the running version and one older zip: neither may be staged or
        // reported ready.
        File.WriteAllText(Path.Combine(folder, $"{product}-{current}.zip"), "");
        File.WriteAllText(Path.Combine(folder, $"{product}-0.0.1.zip"), "");

        // The check loop is left running in the background every 100 ms, so the 500 ms wait gives
        // it several passes over the two zips.
        _ = updater.RunPeriodicChecksAsync(TimeSpan.FromMilliseconds(100));
        await Task.Delay(500);
        Assert.Null(updater.ReadyPackage);

        // Bumping the major version makes this zip newer than any running version, for example
        // 1.4.2 gives 2.0.0.
        var newer = $"{product}-{current.Major + 1}.0.0.zip";
        File.WriteAllText(Path.Combine(folder, newer), "");
        // The 5 second cap makes the test fail instead of hanging if UpdateReady never fires.
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(newer, Path.GetFileName(updater.ReadyPackage));
        Assert.True(File.Exists(updater.ReadyPackage));
        Directory.Delete(Path.GetDirectoryName(updater.ReadyPackage)!, true);
        Directory.Delete(folder, true);
    }
}
