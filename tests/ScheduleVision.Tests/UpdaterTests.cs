/*
 * Exercises the self-update path end to end. A coordinator reads a JSON manifest, compares
 * versions, downloads and hash-checks the payload, stages it, copies the current executable as an
 * updater and starts that copy with a handoff command line. Updater mode then replaces the program
 * file, keeps a backup and waits for the new build to confirm, rolling back if it does not. An
 * in-memory handler serves files by exact URL, and a recording controller captures process starts,
 * so the coordinator tests launch nothing. The updater-mode and applier tests run real shell
 * scripts. Smaller classes pin version comparison, manifest validation and the command-line round
 * trip.
 */
using System.Net;
using System.Security.Cryptography;
using ScheduleVision.Host.Wpf.Services;
using ScheduleVision.Host.Wpf.Updating;

namespace ScheduleVision.Tests;

public class UpdaterTests
{
    private const string ManifestUrl = "https://updates.test/latest.json";
    private const string PayloadUrl = "https://updates.test/ScheduleVision-2.0.0.exe";
    /// <summary>
    /// PayloadSha is the uppercase hex SHA-256 of these bytes, and the manifest's size field is
    /// their length.
    /// </summary>
    private static readonly byte[] Payload = "new build"u8.ToArray();

    /// <summary>Serves the manifest and the payload by URL; anything else is 404.</summary>
    private sealed class UpdateHost(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// The lookup uses the full absolute URI string, so an empty dictionary turns every request
        /// into a 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.ToString(), out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>Records what would be started instead of starting it.</summary>
    private sealed class RecordingProcesses : IProcessController
    {
        public readonly List<(string File, string Arguments)> Started = [];
        /// <summary>
        /// The old process is reported as exited at once, so the flow never waits.
        /// </summary>
        public bool WaitForExit(int processId, TimeSpan timeout) => true;
        public bool Start(string fileName, string arguments) { Started.Add((fileName, arguments)); return true; }
    }

    /// <summary>
    /// The $$ raw string keeps single braces as JSON and uses double braces for interpolation.
    /// </summary>
    private static Dictionary<string, byte[]> Served(string version, string sha256) => new()
    {
        [ManifestUrl] = System.Text.Encoding.UTF8.GetBytes(
            $$"""{"version":"{{version}}","url":"{{PayloadUrl}}","size":{{Payload.Length}},"sha256":"{{sha256}}"}"""),
        [PayloadUrl] = Payload,
    };

    private static readonly string PayloadSha = Convert.ToHexString(SHA256.HashData(Payload));

    /// <summary>The coordinator as UpdateStartup builds it, over a test host and process recorder.</summary>
    private static async Task<bool> CheckAsync(Dictionary<string, byte[]> served, string root, string exe, RecordingProcesses processes)
    {
        using var http = new HttpClient(new UpdateHost(served));
        // All state goes under root: staged builds, the updater copy, the last-check trace and the
        // event history.
        var coordinator = new UpdateCoordinator(
            new UpdateChecker(new HttpUpdateFeed(http, new Uri(ManifestUrl))),
            new HttpUpdateDownloader(http),
            new UpdateLauncher(new AtomicFileReplacer(), processes, root),
            root,
            new FileUpdateTrace(root, ManifestUrl),
            new FileUpdateEventLog(root));
        // The running version is 1.0.0, and 4321 is the process id that the handoff command line
        // carries.
        return await coordinator.TryUpdateAsync("1.0.0", exe, 4321);
    }

    [Fact]
    public async Task A_newer_build_is_staged_and_handed_to_the_updater_copy()
    {
        var root = TestData.TempFolder();
        var exe = TestData.WriteTemp("old build", "ScheduleVision.exe");
        var processes = new RecordingProcesses();

        Assert.True(await CheckAsync(Served("2.0.0", PayloadSha), root, exe, processes));

        // The staged file is expected under root/updates, with the same name as the last segment
        // of the payload URL.
        var staged = Path.Combine(root, "updates", "ScheduleVision-2.0.0.exe");
        var updater = Path.Combine(root, "updater", "ScheduleVision-updater.exe");
        Assert.Equal(Payload, File.ReadAllBytes(staged));
        // The updater is a copy of the current executable, whose text is still old build.
        Assert.Equal("old build", File.ReadAllText(updater));
        // Exactly one process is started: the updater copy, with a command line built from the
        // executable, the staged file, the old version and the process id.
        Assert.Equal((updater, UpdateCommandLine.Build(new UpdateRequest(exe, staged, "1.0.0", 4321))), Assert.Single(processes.Started));
        Assert.Contains("结果：已交棒更新", File.ReadAllText(Path.Combine(root, "update-last-check.txt")));
        Assert.Contains("交棒 | 成功", File.ReadAllText(Path.Combine(root, "update-history.log")));
    }

    [Theory]
    [InlineData("1.0.0", true, "已是最新")]
    [InlineData(null, true, "清单不可达")]
    [InlineData("2.0.0", false, "下载校验不符")]
    public async Task A_check_that_stops_leaves_no_staged_build_and_says_why(string? version, bool rightHash, string result)
    {
        var root = TestData.TempFolder();
        var processes = new RecordingProcesses();
        // A null version serves nothing, so the manifest is unreachable; otherwise a wrong hash is
        // served whenever rightHash is false.
        var served = version is null ? [] : Served(version, rightHash ? PayloadSha : new string('0', 64));

        Assert.False(await CheckAsync(served, root, TestData.WriteTemp("old build", "ScheduleVision.exe"), processes));

        Assert.Contains("结果：" + result, File.ReadAllText(Path.Combine(root, "update-last-check.txt")));
        // Whichever way the check stopped, either no updates folder exists or it holds no files.
        Assert.False(Directory.Exists(Path.Combine(root, "updates")) && Directory.EnumerateFiles(Path.Combine(root, "updates")).Any());
        Assert.Empty(processes.Started);
    }

    /// <summary>An executable shell script standing in for a build of the program.</summary>
    private static string Script(string folder, string name, string body)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // Owner read, write and execute lets the script run as a program; SetUnixFileMode is not
        // supported on Windows, so these tests need a Unix host.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public void Updater_mode_replaces_the_program_and_sees_the_new_build_start()
    {
        var root = TestData.TempFolder();
        // The target is named after the host assembly; the applier test below shows that a file
        // with another name is refused.
        var target = TestData.WriteTemp("old build", typeof(UpdateStartup).Assembly.GetName().Name + ".exe");
        var marker = Path.Combine(root, "update-applied.marker");
        // The new build writes the marker when run, and that marker is how the updater sees it
        // start.
        var newBuild = Script(TestData.TempFolder(), "new.exe", $"echo ok > '{marker}'");

        // With only three arguments the command line is malformed, so updater mode declines and
        // returns false.
        Assert.False(UpdateStartup.TryRunUpdaterMode([UpdateCommandLine.Switch, target, newBuild], root));
        // The full five arguments add the old version and a process id.
        Assert.True(UpdateStartup.TryRunUpdaterMode([UpdateCommandLine.Switch, target, newBuild, "1.0.0", "2147483647"], root));

        Assert.Equal(File.ReadAllText(newBuild), File.ReadAllText(target));
        Assert.True(File.Exists(marker));
        // The replaced file is kept under root/backup, named with the old version.
        Assert.Equal("old build", File.ReadAllText(Path.Combine(root, "backup", "ScheduleVision-1.0.0.exe")));
        Assert.Contains("新版本已启动并写出成功标记", File.ReadAllText(Path.Combine(root, "update-history.log")));
    }

    [Fact]
    public void The_applier_rolls_back_an_unconfirmed_build_and_refuses_a_foreign_target()
    {
        var root = TestData.TempFolder();
        var folder = TestData.TempFolder();
        var target = Script(folder, "ScheduleVision.exe", "exit 0");
        var original = File.ReadAllText(target);
        var silentBuild = Script(TestData.TempFolder(), "new.exe", "echo started > /dev/null");
        var foreign = Script(folder, "Other.exe", "exit 0");
        // The applier uses real process control and a signal polled every 50 ms, and
        // ConfirmTimeout bounds the wait for confirmation to 500 ms.
        var applier = new UpdateApplier(new AtomicFileReplacer(), new SystemProcessController(),
            new PollingUpdateSignal(TimeSpan.FromMilliseconds(50)), root, "ScheduleVision.exe", new FileUpdateEventLog(root))
        {
            ConfirmTimeout = TimeSpan.FromMilliseconds(500),
        };

        // The silent build never writes the marker, so after the timeout the applier restores the
        // target and reports RolledBack.
        Assert.Equal(UpdateOutcome.RolledBack, applier.Apply(new UpdateRequest(target, silentBuild, "1.0.0", int.MaxValue)));
        Assert.Equal(original, File.ReadAllText(target));
        Assert.Contains("已恢复旧版本并启动", File.ReadAllText(Path.Combine(root, "update-history.log")));

        // A target not named ScheduleVision.exe is refused with Failed and left exactly as
        // written.
        Assert.Equal(UpdateOutcome.Failed, applier.Apply(new UpdateRequest(foreign, silentBuild, "1.0.0", int.MaxValue)));
        Assert.Equal("#!/bin/sh\nexit 0\n", File.ReadAllText(foreign));
    }
}

public class UpdateVersionRules
{
    /// <summary>
    /// Segments compare as integers, so 1.10 is newer than 1.2. A version of 1.2.0 is not newer
    /// than 1.2, and a non-numeric or empty version gives false.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", "1.0.1", true)]
    [InlineData("1.2", "1.10", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("2.0.0", "1.9.9", false)]
    [InlineData("1.0.0", "1.x", false)]
    [InlineData("", "2.0", false)]
    public void Segments_compare_as_numbers_and_bad_versions_never_update(string local, string remote, bool newer) =>
        Assert.Equal(newer, UpdateVersion.IsNewer(local, remote));
}

public class UpdateManifestRules
{
    /// <summary>
    /// 64 hex digits in mixed case; the parsed manifest holds them lowercased.
    /// </summary>
    private const string Sha = "ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789";

    [Fact]
    public void A_manifest_needs_version_https_url_size_and_sha256()
    {
        // A valid manifest needs an https URL, a positive size and a 64-digit hex hash; the fifth
        // member is empty here.
        var manifest = UpdateManifest.Parse($$"""{"version":"2.0.0","url":"https://u.test/a.exe","size":10,"sha256":"{{Sha}}"}""");

        Assert.Equal(new UpdateManifest("2.0.0", "https://u.test/a.exe", 10, Sha.ToLowerInvariant(), ""), manifest);
        // Plain http, a zero size, a short non-hex hash, a JSON array and non-JSON text each give
        // null.
        Assert.Null(UpdateManifest.Parse($$"""{"version":"2.0.0","url":"http://u.test/a.exe","size":10,"sha256":"{{Sha}}"}"""));
        Assert.Null(UpdateManifest.Parse($$"""{"version":"2.0.0","url":"https://u.test/a.exe","size":0,"sha256":"{{Sha}}"}"""));
        Assert.Null(UpdateManifest.Parse("""{"version":"2.0.0","url":"https://u.test/a.exe","size":10,"sha256":"xyz"}"""));
        Assert.Null(UpdateManifest.Parse("[1,2]"));
        Assert.Null(UpdateManifest.Parse("not json"));
    }
}

public class UpdateCommandLineRules
{
    [Fact]
    public void The_command_line_round_trips_and_rejects_malformed_arguments()
    {
        var request = new UpdateRequest(@"C:\Program Files\计划视界\ScheduleVision.exe", @"C:\data\updates\ScheduleVision-2.0.0.exe", "1.0.0", 4321);
        // The built command line is split the way a shell would: quoted runs keep their spaces, as
        // the Program Files path needs, and bare tokens split on whitespace.
        var args = System.Text.RegularExpressions.Regex.Matches(UpdateCommandLine.Build(request), "\"([^\"]*)\"|(\\S+)")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();

        Assert.Equal(request, UpdateCommandLine.Parse(args));
        // Each of these is rejected: an upper-case switch that differs from Switch, a negative
        // process id, a blank staged path, and one argument too many.
        Assert.Null(UpdateCommandLine.Parse(["--SV-APPLY-UPDATE", "a", "b", "1.0", "1"]));
        Assert.Null(UpdateCommandLine.Parse([UpdateCommandLine.Switch, "a", "b", "1.0", "-1"]));
        Assert.Null(UpdateCommandLine.Parse([UpdateCommandLine.Switch, "a", " ", "1.0", "1"]));
        Assert.Null(UpdateCommandLine.Parse([UpdateCommandLine.Switch, "a", "b", "1.0", "1", "extra"]));
    }
}
