/*
 * Drives the window's update button against a temporary folder of release files, first with only
 * version 1.0.0 in the feed and then with 1.1.0 added. Two things must be in place before the
 * window opens: Velopack must run with a test locator that reports installed version 1.0.0 and
 * names a packages folder, and the update URL environment variable must point at the release
 * folder. Release writes the package files and the feed. The test then reads the outcome from the
 * view model's log text and from the package file that lands in the packages folder.
 */
using System.Security.Cryptography;
using Avalonia.Headless.XUnit;
using Velopack;
using Velopack.Locators;
using static CrmCsvImporter.Tests.WindowHarness;

namespace CrmCsvImporter.Tests;

/// <summary>
/// UPDATE TO NEWEST VERSION against a local folder of releases. Velopack's test locator makes this
/// un-packed build count as installed version 1.0.0; applying the update cannot run here.
/// </summary>
[Collection(nameof(WindowCollection))]
public class UpdateJobTests
{
    private readonly CrmServerFixture _server;

    public UpdateJobTests(CrmServerFixture server) => _server = server;

    /// <summary>
    /// Writes one package file per version, whose bytes are the text "package " plus the version.
    /// It then writes the feed listing all of them. Each entry's SHA1, SHA256 and Size come from
    /// the same bytes that were written to disk, so they describe the file exactly. The lazy Select
    /// only writes the files when string.Join enumerates it. A later call replaces the earlier
    /// feed.
    /// </summary>
    private static void Release(string folder, params string[] versions)
    {
        var assets = versions.Select(version =>
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes("package " + version);
            var name = $"CrmCsvImporter-{version}-full.nupkg";
            File.WriteAllBytes(Path.Combine(folder, name), bytes);
            return $"{{\"PackageId\":\"CrmCsvImporter\",\"Version\":\"{version}\",\"Type\":\"Full\",\"FileName\":\"{name}\"," +
                   $"\"SHA1\":\"{Convert.ToHexString(SHA1.HashData(bytes))}\",\"SHA256\":\"{Convert.ToHexString(SHA256.HashData(bytes))}\",\"Size\":{bytes.Length}}}";
        });
        File.WriteAllText(Path.Combine(folder, "releases.linux.json"), $"{{\"Assets\":[{string.Join(",", assets)}]}}");
    }

    [AvaloniaFact]
    public async Task UpdateSaysNewestOrDownloadsTheNewerVersionAndSavesSettings()
    {
        var root = Directory.CreateTempSubdirectory("updates").FullName;
        var releases = Directory.CreateDirectory(Path.Combine(root, "releases")).FullName;
        var packages = Directory.CreateDirectory(Path.Combine(root, "packages")).FullName;
        VelopackApp.Build().SetArgs([]).SetLocator(new TestVelopackLocator("CrmCsvImporter", "1.0.0", packages, null)).Run();
        Environment.SetEnvironmentVariable("CRM_CSV_IMPORTER_UPDATE_URL", releases);
        var window = Open(_server.Url);
        Vm(window).PrintFullLogsToUi = true;

        Release(releases, "1.0.0");
        Click(window, "UPDATE TO NEWEST VERSION");
        // With only 1.0.0 listed, the installed version is already the newest, so the job logs
        // that no update exists.
        await Until(() => Vm(window).LogsText.Contains("This is the newest version;No update available."));

        Release(releases, "1.0.0", "1.1.0");
        Click(window, "UPDATE TO NEWEST VERSION");
        // Once 1.1.0 is listed there is a newer release. The wait stops at the applying message,
        // the last log line this test can reach.
        await Until(() => Vm(window).LogsText.Contains("Applying new update. The program will restart."));

        Assert.Contains("Found a new update. Downloading update...", Vm(window).LogsText);
        Assert.True(File.Exists(Path.Combine(packages, "CrmCsvImporter-1.1.0-full.nupkg")));
        // Open deleted this file, so its presence shows that the update job wrote the settings
        // before applying.
        Assert.True(File.Exists(AppFile("currentUiSettings.json")));
        // Clearing the variable stops later tests in the shared collection from using this folder
        // as their update source.
        Environment.SetEnvironmentVariable("CRM_CSV_IMPORTER_UPDATE_URL", null);
        window.Close();
    }
}
