namespace SelectOR.Tests;

/// <summary>Driving: CyzyLamps on a copy of the test route, and the launch with the simulator stand-in.</summary>
[Collection("Drive")]   // CyzyLamps and Drive keep their state in one place
public sealed class DriveTests : IDisposable
{
    readonly string _tmp = Path.Combine(Path.GetTempPath(), "selector-drive");   // one path: one lamp cache
    readonly string _route;

    public DriveTests()
    {
        if (Directory.Exists(_tmp)) Directory.Delete(_tmp, true);
        var content = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "Content");
        foreach (var f in Directory.GetFiles(content, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(_tmp, "Content", f.Substring(content.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        _route = Directory.GetDirectories(Path.Combine(_tmp, "Content", "ROUTES"))[0];
    }

    public void Dispose() { Drive.Cleanup(); try { Directory.Delete(_tmp, true); } catch { } }

    string LampFile => Path.Combine(_route, "OpenRails", "CyzyLamps.txt");

    /// <summary>A simulator folder that is CYZYRails by the name of its executable.</summary>
    string CyzyDir()
    {
        var d = Directory.CreateDirectory(Path.Combine(_tmp, "CYZYRails")).FullName;
        File.WriteAllBytes(Path.Combine(d, "CYZYRails.exe"), new byte[0]);
        return d;
    }

    [Fact]
    public void CyzyLampsWritesTheScannedLampsAndRemoveTakesThemAway()
    {
        var msg = CyzyLamps.Install(Drive.ArgsFor(_route), CyzyDir());
        var scan = LampScanner.Scan(_route);
        Assert.True(scan.Lamps > 0, msg);
        var text = File.ReadAllText(LampFile);
        foreach (var l in scan.Text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"))) Assert.Contains(l, text);
        CyzyLamps.Remove();
        Assert.False(File.Exists(LampFile));
    }

    [Fact]
    public void RouteWithItsOwnLampFileIsLeftAlone()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LampFile));
        File.WriteAllText(LampFile, "# mías\nfarola.s 0 4 0 1000 3000 down\n");
        Assert.Contains("no se toca", CyzyLamps.Install(Drive.ArgsFor(_route), CyzyDir()));
        CyzyLamps.Remove();
        Assert.Equal("# mías\nfarola.s 0 4 0 1000 3000 down\n", File.ReadAllText(LampFile));
    }

    [Fact]
    public async Task DriveLaunchesTheStandInWithLampsAndMapLinkUntilItExits()
    {
        var orDir = CyzyDir();   // the stand-in's build output, in a CYZYRails folder: the lamps are in place only while it runs
        foreach (var f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory)) File.Copy(f, Path.Combine(orDir, Path.GetFileName(f)));   // with the program it reads the route with
        var run = Drive.RunAsync(_route, new AppPrefs { OrDir = orDir, RoomHost = "" });
        for (int i = 0; i < 150 && (Drive.Link?.Trains.Count ?? 0) == 0; i++) await Task.Delay(100);
        var link = Drive.Link;
        var con = Directory.GetFiles(Path.Combine(_tmp, "Content", "TRAINS", "CONSISTS"), "*.con").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).First();
        Assert.True(File.Exists(LampFile));
        Assert.Equal(Path.GetFileNameWithoutExtension(con).Replace(' ', '_'), Assert.Single(link.Trains).name);
        Assert.NotEmpty(link.States);
        var res = new TaskCompletionSource<string>();
        link.Result += (who, order, pos, status) => res.TrySetResult($"{order} {pos} {status}");
        link.Throw(0, 1);
        Assert.Same(res.Task, await Task.WhenAny(res.Task, Task.Delay(5000)));
        Assert.Equal("0 1 ok", res.Task.Result);
        link.Dispose();   // the stand-in ends when the link closes
        Assert.Equal(0, await run);
        Assert.Null(Drive.Link);
        Assert.False(File.Exists(LampFile));
    }
}
