/*
 * Xunit facts that each build a Launch and change its APK folder, CDN folder or Storage. Each then
 * starts the scene, runs frames with RunUntil and checks the rendered screen, the files left in
 * Storage and the server's request log. Serve comes before Start except where a test needs the
 * server absent at first. The using block disposes the Launch at the end of each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>The branches and error paths the jobs rest on.</summary>
public class BranchTests
{
    static readonly string Storage = Launch.Storage;

    [Fact]
    public void ConfigFilesMissingFromTheApk_AreNumberedOnLoadLab_AndTheVersionCheckGoesOn()
    {
        using Launch launch = new Launch();
        // The expected label numbers the reported entries from 0, each name followed by the
        // strError0 text, and the scene must still reach Started.
        Launch.Put(launch.Apk + "assets/android/bundledata.txt", "1&a.bin&5\n1&b.txt&5\n1&ui.unity3d&4\n");
        launch.Serve();
        launch.Start();
        Assert.True(launch.RunUntil(() => launch.Started));
        string error = launch.Text("strError0");
        Assert.True(launch.Shown("loadLab: 0. a.bin" + error + "1. b.txt" + error + "\n"));
    }

    [Fact]
    public void LowStorage_ShowsText16_AndStopsBeforeThePackage()
    {
        using Launch launch = new Launch();
        launch.Package("1");
        launch.Serve();
        launch.Start();
        // Waits until a second screen has been rendered, then answers the memory query itself, in
        // the Java side's place, with 512 megabytes.
        launch.RunUntil(() => launch.Screens.Count > 1);
        launch.Root.SendMessage("Java2Unity_Memory", "512");
        Assert.True(launch.RunUntil(() => launch.Shown("loadLab: " + launch.Text("text16"))));
        // Runs two more seconds to show that the message stays and that the server log is still
        // empty.
        launch.RunUntil(() => false, 2f);
        Assert.Contains("loadLab: " + launch.Text("text16"), launch.Screen);
        Assert.Equal("", launch.Requests);
    }

    [Fact]
    public void PackageServerUnreachable_ShowsText17_UntilItIsBack()
    {
        using Launch launch = new Launch();
        launch.Package("1");
        // No Serve yet, so the address refuses connections. Once it serves, the same run goes on
        // to the game and hero.unity3d appears in Storage.
        launch.Start();
        Assert.True(launch.RunUntil(() => launch.Shown("loadLab: " + launch.Text("text17"))));
        launch.Serve();
        Assert.True(launch.RunUntil(() => launch.Started));
        Assert.True(File.Exists(Storage + "hero.unity3d"));
    }

    [Fact]
    public void VersionCheck_OnADeviceWithoutIpv4_KeepsTheSchemeAndPortOfTheAddress()
    {
        using Launch launch = new Launch();
        // the example, as a user starts it, in a network namespace whose loopback has ::1 alone
        string folder = Directory.CreateTempSubdirectory("ipv6").FullName;
        Directory.CreateDirectory(folder + "/stubs");
        // The example builds its APK from stubs/apk under its working folder.
        Directory.CreateSymbolicLink(folder + "/stubs/apk", launch.Apk);
        File.WriteAllText(folder + "/hosts", "::1 localhost " + Dns.GetHostName() + "\n");
        // Inside the new namespaces the loopback keeps only ::1, /etc/hosts maps localhost to it,
        // and a Python server serves the CDN folder on port 8080. The script waits until that
        // server accepts before starting the example with stdin from /dev/null. That ends the
        // example's input at once, so a dialog with buttons stops the run instead of waiting.
        string script = "ip link set lo up && ip addr del 127.0.0.1/8 dev lo && mount --bind hosts /etc/hosts || exit 1\n"
            + $"python3 -m http.server 8080 --bind ::1 --directory {launch.Cdn} 2>/dev/null &\n"
            + "until python3 -c 'import socket; socket.create_connection((\"::1\", 8080))' 2>/dev/null; do sleep 0.1; done\n"
            + $"timeout 60 dotnet {AppContext.BaseDirectory}Example.dll http://localhost:8080/ </dev/null 2>/dev/null\nkill $!\n";
        ProcessStartInfo start = new ProcessStartInfo("unshare", new[] { "-n", "-m", "sh", "-c", script });
        start.WorkingDirectory = folder;
        start.RedirectStandardOutput = true;
        using Process run = Process.Start(start);
        Assert.Contains("GameMain: the game has started", run.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void BundleMissingAtTheFirstAddress_IsTakenFromTheSecond()
    {
        using Launch launch = new Launch();
        Directory.CreateDirectory(launch.Cdn + "second/android");
        Directory.Move(launch.Cdn + "android/1", launch.Cdn + "second/android/1");
        // Only the list is at the first address, so each bundle it names gets a 404 there.
        Launch.Put(launch.Cdn + "first/android/1/0/3/bundledata.a", File.ReadAllText(launch.Cdn + "second/android/1/0/3/bundledata.a"));
        launch.Serve();
        launch.Start();
        MiracleDownManager.staticHost = launch.Address + "first/";
        MiracleDownManager.static2Host = launch.Address + "second/";
        Assert.True(launch.RunUntil(() => launch.Started));
        Assert.Contains("GET /first/android/1/0/3/map.unity3d HTTP/1.1\" 404", launch.Requests);
        Assert.Contains("GET /second/android/1/0/3/map.unity3d HTTP/1.1\" 200", launch.Requests);
    }

    [Fact]
    public void BundleMissingEverywhere_ShowsRetry_AndTheNextLaunchSkipsWhatHadComeDown()
    {
        using Launch launch = new Launch();
        string bundles = launch.Cdn + "android/1/0/3/";
        File.Move(bundles + "map.unity3d", bundles + "map.away");
        launch.Serve();
        launch.Start();
        Assert.True(launch.RunUntil(() => launch.Shown("ErrorDownTips")));
        Assert.Contains("ErrorDownTips/Label_Info02: " + launch.Text("wwwErrorTipStr"), launch.Screen);
        Assert.EndsWith("buttons: Btn, RetryBtn\n", launch.Screen);
        // The first launch records the bundle that did arrive: ui.unity3d, with its size.
        Assert.Equal("3&ui.unity3d&20480\n", File.ReadAllText(Storage + "hadDownFile.txt"));

        File.Move(bundles + "map.away", bundles + "map.unity3d");
        File.Move(bundles + "ui.unity3d", bundles + "ui.away");
        launch.Start();
        Assert.True(launch.RunUntil(() => launch.Started));
        // The log spans both launches, so one request for ui.unity3d means the second launch did
        // not ask for it again, even though the CDN no longer has it.
        Assert.Single(Regex.Matches(launch.Requests, "ui.unity3d"));
    }

    [Fact]
    public void PackageUnzippedEarlier_WithNoBundleListLeft_ThePatchStillComesDown()
    {
        using Launch launch = new Launch();
        // a later launch: the package's zipFile.txt is there, zipbundledata.txt and bundledata.txt are not
        Launch.Put(Storage + "currentVersion.txt", "1.0.2");
        Launch.Put(Storage + "zipFile.txt", "hero.unity3d\n");
        File.Copy(launch.Apk + "assets/android/bundledata.txt", Storage + "streambundledata.txt");
        File.Copy(System.AppContext.BaseDirectory + "Logic.dll", Storage + "logic.bytes.a");
        launch.Serve();
        launch.Start();
        Assert.True(launch.RunUntil(() => launch.Started));
        // map.unity3d is one of the bundles under the CDN's android/1/0/3.
        Assert.True(File.Exists(Storage + "map.unity3d"));
    }

    [Fact]
    public void BundleDataMissing_IsTriedFourTimes_ThenShowsRetry()
    {
        using Launch launch = new Launch();
        File.Delete(launch.Cdn + "android/1/0/3/bundledata.a");
        launch.Serve();
        launch.Start();
        Assert.True(launch.RunUntil(() => launch.Shown("ErrorDownTips")));
        // Exactly 12 GETs of bundledata.a must reach the server before the dialog appears.
        Assert.Equal(12, Regex.Matches(launch.Requests, "GET /android/1/0/3/bundledata.a").Count);
        Assert.Contains("loadLab: " + launch.Text("text8"), launch.Screen);
        Assert.EndsWith("buttons: Btn, RetryBtn\n", launch.Screen);
    }
}
