using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A test's device and server: storage cleared, an APK folder (assets/android/…), a folder that python3's
/// http.server serves on a free port, and the example's scene run with MiracleDownManager, its screens kept.
/// The APK lists a .bin, a .txt and a bundle; the server is at 1.0.3, with that bundle changed and one new.
/// </summary>
public sealed class Launch : IDisposable
{
    public static readonly string Storage = Application.persistentDataPath + "/";
    public readonly string Apk;
    public readonly string Cdn;
    public readonly string Address;
    public readonly List<string> Screens = new List<string>();
    public GameObject Root;
    readonly int port;
    readonly StringWriter printed = new StringWriter();
    readonly StringBuilder requests = new StringBuilder();
    readonly TextWriter console = Console.Out;
    Process server;

    public Launch()
    {
        if (Directory.Exists(Storage))
        {
            Directory.Delete(Storage, true);
        }
        string folder = Directory.CreateTempSubdirectory("miracledown").FullName;
        Apk = folder + "/apk/";
        Cdn = folder + "/cdn/";
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Address = "http://127.0.0.1:" + port + "/";
        Console.SetOut(TextWriter.Synchronized(printed));
        Put(Apk + "assets/android/config.bin", new string('c', 20000));
        Put(Apk + "assets/android/lang.txt", "title=Game");
        Put(Apk + "assets/android/ui.unity3d", "ui 1");
        Put(Apk + "assets/android/bundledata.txt", "1&config.bin&20000\n1&lang.txt&10\n1&ui.unity3d&4\n");
        Put(Cdn + "android/version/version.txt", "android|1.0.3");
        Put(Cdn + "android/1/0/3/ui.unity3d", new string('u', 20480));
        Put(Cdn + "android/1/0/3/map.unity3d", new string('m', 20480));
        Put(Cdn + "android/1/0/3/bundledata.a", "3&ui.unity3d&20480\n3&map.unity3d&20480\n");
    }

    public static void Put(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>zipurl.txt in the APK with the flag, and the little package (hero.unity3d) on the server.</summary>
    public void Package(string flag)
    {
        Put(Apk + "assets/android/zipurl.txt", flag + "&" + Address + "android/little/package");
        Put(Cdn + "android/1/0/1/hero.unity3d", "hero");
        File.AppendAllText(Cdn + "android/1/0/3/bundledata.a", "1&hero.unity3d&4\n");
        Directory.CreateDirectory(Cdn + "android/little");
        using ZipArchive zip = ZipFile.Open(Cdn + "android/little/package.zip", ZipArchiveMode.Create);
        using (StreamWriter list = new StreamWriter(zip.CreateEntry("bundledata.txt").Open()))
        {
            list.Write("1&hero.unity3d&4\n");
        }
        zip.CreateEntryFromFile(Cdn + "android/1/0/1/hero.unity3d", "hero.unity3d");
    }

    public void Serve()
    {
        ProcessStartInfo start = new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory {Cdn}");
        start.RedirectStandardError = true;
        server = Process.Start(start);
        server.ErrorDataReceived += (sender, line) => { lock (requests) requests.AppendLine(line.Data); };
        server.BeginErrorReadLine();
        for (int tries = 0; tries < 100; tries++)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Dispose();
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>The requests the server logged.</summary>
    public string Requests
    {
        get { lock (requests) return requests.ToString(); }
    }

    /// <summary>What the activity, the store and the game printed.</summary>
    public string Printed => printed.ToString();

    public bool Started => Printed.Contains("GameMain: the game has started");

    public string Screen => Screens[Screens.Count - 1];

    /// <summary>Builds the APK and the scene and adds MiracleDownManager, as the example does; the screens start anew.</summary>
    public void Start(bool carrier = false, bool test = false)
    {
        FrameLoop.UnloadScene();
        Screens.Clear();
        UpdateScene.BuildApk(Apk, Apk + "../game.apk");
        Application.dataPath = Apk + "../game.apk";
        Application.internetReachability = carrier ? NetworkReachability.ReachableViaCarrierDataNetwork : NetworkReachability.ReachableViaLocalAreaNetwork;
        UpdateScene.PointAt(Address);
        Root = UpdateScene.Build();
        Root.transform.Find("IsTestDownLoadObj").gameObject.SetActive(test);
        Root.AddComponent<MiracleDownManager>();
    }

    /// <summary>Runs frames until the condition holds, the program quits or the time is up; returns the condition.</summary>
    public bool RunUntil(Func<bool> condition, float seconds = 40f)
    {
        float end = Time.realtimeSinceStartup + seconds;
        FrameLoop.Run(() =>
        {
            Screens.Add(UpdateScene.Render(Root, new List<GameObject>()));
            return condition() || Time.realtimeSinceStartup > end;
        });
        return condition();
    }

    public bool Shown(string text) => Screens.Exists(screen => screen.Contains(text));

    public bool Click(string button) => UpdateScene.Click(Root, button);

    /// <summary>One of MiracleDownManager's texts (text0…, strError0, …).</summary>
    public string Text(string name)
    {
        FieldInfo field = typeof(MiracleDownManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        return (string)field.GetValue(Root.GetComponent<MiracleDownManager>());
    }

    public void Dispose()
    {
        FrameLoop.UnloadScene();
        server?.Kill();
        Console.SetOut(console);
    }
}
