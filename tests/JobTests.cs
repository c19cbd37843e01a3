/*
 * Drives the download manager through whole launches and checks what each step leaves behind. Each
 * test makes a Launch, which clears storage and lays out an APK folder and a server folder at
 * version 1.0.3. The test then edits those folders, calls Serve to start the HTTP server and Start
 * to build the scene, and calls RunUntil to advance frames until a condition holds. Assertions
 * read four outputs: the kept Screens, console text in Printed, the server's request log in
 * Requests, and files under Storage. Changes to the APK folder must come before Start, because
 * Start packs that folder into the game APK.
 */
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>One test for each job of shared/PROJECT.md.</summary>
public class JobTests
{
    /// <summary>
    /// The same folder Launch deletes on construction, so each test starts with empty storage.
    /// </summary>
    static readonly string Storage = Launch.Storage;

    [Fact]
    public void Splash_FadesTheLogo_ThenShowsTheDownloadPanel()
    {
        using Launch launch = new Launch();
        launch.Start();
        // RunUntil returns the condition's last value, so a timeout (40 s by default) fails the
        // assert instead of hanging.
        Assert.True(launch.RunUntil(() => launch.Shown("DownPanle/loadLab: ")));
        // Shown searches every kept screen, so both fade frames count even though the logo is gone
        // by the end.
        Assert.True(launch.Shown("GarreDexObj: logo, alpha 1.0") && launch.Shown("GarreDexObj: logo, alpha 0.5"));
        // Screen is only the latest frame, so the logo object must be gone once the panel shows.
        Assert.DoesNotContain("GarreDexObj", launch.Screen);
        // Text reads a non-public field of the manager by reflection, so this test follows the
        // manager's own wording.
        Assert.Contains("loadLab: " + launch.Text("text0"), launch.Screen);
    }

    [Fact]
    public void FirstLaunch_CopiesTheListedFilesOutOfTheApk()
    {
        using Launch launch = new Launch();
        // The version is set to 1.0.2 so that this launch has no patch to fetch, leaving only the
        // copy out of the APK.
        Launch.Put(launch.Cdn + "android/version/version.txt", "android|1.0.2");
        launch.Serve();
        launch.Start();
        Assert.True(launch.RunUntil(() => launch.Started));
        Assert.True(launch.Shown("DownPanle/Sprite/Slider: ") && launch.Shown("loadLab: " + launch.Text("text0")));
        Assert.Equal(File.ReadAllText(launch.Apk + "assets/android/bundledata.txt"), File.ReadAllText(Storage + "streambundledata.txt"));
        Assert.Equal("title=Game", File.ReadAllText(Storage + "lang.txt"));
        Assert.True(File.Exists(Storage + "config.bin") && File.Exists(Storage + "logic.bytes.a"));
        // ui.unity3d is listed in the APK but must not be copied into storage.
        Assert.False(File.Exists(Storage + "ui.unity3d"));
        Assert.Equal("1.0.2", File.ReadAllText(Storage + "currentVersion.txt"));
    }

    [Fact]
    public void LaterLaunch_CopiesNothingAgain()
    {
        using Launch launch = new Launch();
        Launch.Put(launch.Cdn + "android/version/version.txt", "android|1.0.2");
        launch.Serve();
        launch.Start();
        launch.RunUntil(() => launch.Started);
        // If the copy ran again on the second launch, config.bin would reappear.
        File.Delete(Storage + "config.bin");
        launch.Start();
        // Printed keeps the output of both launches, so a count of 2 means the second launch also
        // finished.
        Assert.True(launch.RunUntil(() => Regex.Matches(launch.Printed, "game has started").Count == 2));
        Assert.False(File.Exists(Storage + "config.bin"));
    }

    [Fact]
    public void LittlePackage_IsDownloadedAndUnzipped_AndItsBundlesAreNotFetchedAgain()
    {
        using Launch launch = new Launch();
        // Flag "1" points zipurl.txt at the package and adds hero.unity3d to the server's patch
        // list.
        launch.Package("1");
        launch.Serve();
        launch.Start();
        Assert.True(launch.RunUntil(() => launch.Started));
        Assert.True(launch.Shown("loadLab: " + launch.Text("text19")));
        Assert.Equal("hero", File.ReadAllText(Storage + "hero.unity3d"));
        Assert.StartsWith("bundledata.txt\nhero.unity3d\nUnZip", File.ReadAllText(Storage + "zipFile.txt"));
        Assert.False(File.Exists(Storage + "package.zip") || File.Exists(Storage + "zipurl.txt"));
        Assert.Contains("package.zip", launch.Requests);
        // hero.unity3d arrived inside the zip, so the patch must not fetch it again.
        Assert.DoesNotContain("hero.unity3d", launch.Requests);
    }

    [Fact]
    public void VersionCheck_AsksEveryAddressWithAntiCache_AndShowsTheErrorWhenAllFail()
    {
        using Launch launch = new Launch();
        // With version.txt gone, every address answers with an error.
        File.Delete(launch.Cdn + "android/version/version.txt");
        launch.Serve();
        launch.Start();
        Assert.True(launch.RunUntil(() => launch.Shown("ErrorDownTips")));
        // Three version requests are expected, each carrying a p= query of 14 digits so that no
        // cached answer is reused.
        Assert.Equal(3, Regex.Matches(launch.Requests, @"GET /android/version/version\.txt\?p=\d{14} ").Count);
        Assert.Contains("loadLab: version.txt " + launch.Text("strError0"), launch.Screen);
        // After a failed version check, both the quit and retry buttons are offered.
        Assert.EndsWith("buttons: Btn, RetryBtn\n", launch.Screen);
    }

    [Fact]
    public void UpToDate_StartsTheGameWithoutAPatch()
    {
        using Launch launch = new Launch();
        Launch.Put(launch.Cdn + "android/version/version.txt", "android|1.0.2");
        launch.Serve();
        launch.Start();
        Assert.True(launch.RunUntil(() => launch.Started));
        Assert.True(launch.Shown("loadLab: " + launch.Text("sceneInitStr")));
        // bundledata.a is the server's patch list; an up-to-date client never asks for it.
        Assert.DoesNotContain("bundledata.a", launch.Requests);
    }

    [Fact]
    public void Patch_DownloadsTheNewAndChangedBundles_ThenSavesTheVersion()
    {
        using Launch launch = new Launch();
        launch.Serve();
        launch.Start();
        Assert.True(launch.RunUntil(() => launch.Started));
        // text4 is a format string; cutting at the first '{' keeps only the fixed words, whatever
        // numbers are filled in.
        Assert.True(launch.Shown("UIDownTips/Label_Info02: " + launch.Text("text4").Split('{')[0]));
        Assert.Equal(File.ReadAllText(launch.Cdn + "android/1/0/3/ui.unity3d"), File.ReadAllText(Storage + "ui.unity3d"));
        Assert.True(File.Exists(Storage + "map.unity3d"));
        // The saved list takes the server's entry for ui.unity3d.
        Assert.Contains("3&ui.unity3d&20480", File.ReadAllText(Storage + "bundledata.txt"));
        Assert.Equal("1.0.3", File.ReadAllText(Storage + "currentVersion.txt"));
    }

    [Fact]
    public void MobileData_AsksWithTheSize_AndBtnStartsTheDownload()
    {
        using Launch launch = new Launch();
        launch.Serve();
        launch.Start(carrier: true);
        Assert.True(launch.RunUntil(() => launch.Shown("UIDownTips/Label_Info01: ")));
        // ui and map are 20480 bytes each, 40960 in all, and 40960 / 1048576 is about 0.039, which
        // is 0.04 at two decimals.
        Assert.Contains(string.Format(launch.Text("text6"), 0.04f), launch.Screen);
        // Nothing is downloaded until Btn is clicked.
        Assert.False(File.Exists(Storage + "map.unity3d"));
        Assert.True(launch.Click("Btn"));
        Assert.True(launch.RunUntil(() => launch.Started));
        Assert.True(File.Exists(Storage + "map.unity3d"));
    }

    [Fact]
    public void TooOld_ShowsText9WithoutRetry()
    {
        using Launch launch = new Launch();
        // With the server at 1.1.0, the dialog offers text9 and no retry.
        Launch.Put(launch.Cdn + "android/version/version.txt", "android|1.1.0");
        launch.Serve();
        launch.Start();
        Assert.True(launch.RunUntil(() => launch.Shown("ErrorDownTips")));
        Assert.Contains("ErrorDownTips/Label_Info02: " + launch.Text("text9"), launch.Screen);
        Assert.EndsWith("buttons: Btn\n", launch.Screen);
        Assert.DoesNotContain("bundledata.a", launch.Requests);
    }

    [Fact]
    public void ErrorDialog_QuitEndsTheProgram_AndRetryChecksTheVersionAgain()
    {
        using Launch launch = new Launch();
        // Serve is not called, so the version check fails.
        launch.Start();
        Assert.True(launch.RunUntil(() => launch.Shown("ErrorDownTips")));
        Assert.True(launch.Click("Btn"));
        int frames = launch.Screens.Count;
        // The condition never holds, so frames run until the program quits or 40 s pass; after a
        // quit no frame is added.
        launch.RunUntil(() => false);
        Assert.Equal(frames, launch.Screens.Count);

        // Start unloads the old scene and clears the screens, so the next Shown sees only this
        // launch.
        launch.Start();
        Assert.True(launch.RunUntil(() => launch.Shown("ErrorDownTips")));
        // The server starts only after the error, so the retry is what succeeds.
        launch.Serve();
        Assert.True(launch.Click("RetryBtn"));
        Assert.True(launch.RunUntil(() => launch.Started));
    }

    [Fact]
    public void EnterGame_LoadsTheLogicFromStorage()
    {
        using Launch launch = new Launch();
        Launch.Put(launch.Cdn + "android/version/version.txt", "android|1.0.2");
        launch.Serve();
        launch.Start();
        Assert.True(launch.RunUntil(() => launch.Started));

        // Without logic.bytes.a in storage, the second launch must not reach game start.
        File.Delete(Storage + "logic.bytes.a");
        launch.Start();
        GameObject loading = GameObject.FindGameObjectWithTag("Loading");
        Assert.True(launch.RunUntil(() => loading.GetComponent<AssemblyLoader>() != null));
        // A further second gives a start time to print before the count is checked.
        launch.RunUntil(() => false, 1f);
        // The one match is the first launch's.
        Assert.Single(Regex.Matches(launch.Printed, "game has started"));
    }

    [Fact]
    public void AndroidBridge_ReportsTheEvents_AndTheSdkHoldsThePackageBack()
    {
        using Launch launch = new Launch();
        // Storage is laid out as after an earlier launch whose package is still waiting.
        launch.Package("1");
        // a later launch whose package has not come down yet
        Launch.Put(Storage + "currentVersion.txt", "1.0.2");
        File.Copy(launch.Apk + "assets/android/bundledata.txt", Storage + "streambundledata.txt");
        File.Copy(launch.Apk + "assets/android/zipurl.txt", Storage + "zipurl.txt");
        File.Copy(System.AppContext.BaseDirectory + "Logic.dll", Storage + "logic.bytes.a");
        launch.Serve();
        launch.Start();
        // After message "2" the package must wait: text15 shows and, for another second,
        // package.zip is not requested.
        launch.Root.SendMessage("GetSDkMsg", "2");
        Assert.True(launch.RunUntil(() => launch.Shown("loadLab: " + launch.Text("text15"))));
        launch.RunUntil(() => false, 1f);
        Assert.DoesNotContain("package.zip", launch.Requests);
        // Message "1" lets the package download and the game start.
        launch.Root.SendMessage("GetSDkMsg", "1");
        Assert.True(launch.RunUntil(() => launch.Started));
        Assert.Contains("package.zip", launch.Requests);
        // (?s) lets . cross lines, so the four events only need to appear in this order.
        Assert.Matches("(?s)Game_Start\n.*Game_Check_Update.*Game_Start_Update.*Game_End_Update", launch.Printed);
    }

    [Fact]
    public void TestDownloadMode_AsksForTheTestVersion_AndShowsFailuresInFull()
    {
        using Launch launch = new Launch();
        // Test mode reads versionTestDownLoad.txt, so only that name answers.
        File.Move(launch.Cdn + "android/version/version.txt", launch.Cdn + "android/version/versionTestDownLoad.txt");
        // With the patch list gone, the error line names its relative path.
        File.Delete(launch.Cdn + "android/1/0/3/bundledata.a");
        launch.Serve();
        launch.Start(test: true);
        Assert.True(launch.RunUntil(() => launch.Shown("ErrorDownTips")));
        Assert.Contains("GET /android/version/versionTestDownLoad.txt?p=", launch.Requests);
        Assert.Contains("loadLab: 1/0/3/bundledata.a " + launch.Text("strError0"), launch.Screen);
    }

    [Fact]
    public void AppleDownTips_RetryBtnOpensTheStore_BtnHidesTheTip()
    {
        using Launch launch = new Launch();
        launch.Start();
        Assert.True(launch.RunUntil(() => launch.Shown("DownPanle/loadLab: ")));
        // The tip is shown by hand so that its buttons can be clicked.
        GameObject tip = launch.Root.transform.Find("DownPanle/AppleDownTips").gameObject;
        tip.SetActive(true);
        Assert.True(launch.Click("RetryBtn"));
        Assert.Contains("OpenURL: itms-apps://", launch.Printed);
        Assert.True(launch.Click("Btn"));
        Assert.False(tip.activeSelf);
    }

    [Fact]
    public void DownLoadZipBundleData_FetchesTheListBesideTheZip()
    {
        using Launch launch = new Launch();
        // Flag "0" sets up the package, and the test then calls DownLoadZipBundleData itself.
        launch.Package("0");
        Launch.Put(launch.Cdn + "android/little/zipBundleData.txt", "1&hero.unity3d&4\n");
        launch.Serve();
        launch.Start();
        Assert.True(launch.RunUntil(() => launch.Shown("loadLab: " + launch.Text("text5"))));
        MiracleDownManager manager = launch.Root.GetComponent<MiracleDownManager>();
        // The method is a coroutine, so it runs on the manager through StartCoroutine.
        manager.StartCoroutine(manager.DownLoadZipBundleData());
        // The list is fetched from beside the zip and saved unchanged in storage.
        Assert.True(launch.RunUntil(() => File.Exists(Storage + "zipBundleData.txt")));
        Assert.Equal("1&hero.unity3d&4\n", File.ReadAllText(Storage + "zipBundleData.txt"));
    }
}
