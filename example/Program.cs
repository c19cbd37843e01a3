// The start: the host of the update scene on this machine, in the device's place. From the repository's root:
//   dotnet run --project example -- http://127.0.0.1:8080/ [carrier] [test]
// It prints the screen each time it changes; while a dialog shows buttons, type the name of the one to click.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- http://127.0.0.1:8080/ [carrier] [test]");
    return 2;
}
string apk = Path.Combine(Path.GetTempPath(), "miracledown.apk");
UpdateScene.BuildApk(Path.Combine("stubs", "apk"), apk);
Application.dataPath = apk;
UpdateScene.PointAt(args[0]);
if (Array.IndexOf(args, "carrier") > 0)
{
    Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
}
GameObject root = UpdateScene.Build();
root.transform.Find("IsTestDownLoadObj").gameObject.SetActive(Array.IndexOf(args, "test") > 0);
root.AddComponent<MiracleDownManager>();

BlockingCollection<string> typed = new BlockingCollection<string>();
Thread reader = new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        typed.Add(line.Trim());
    }
    typed.CompleteAdding();
});
reader.IsBackground = true;
reader.Start();

string shown = null;
FrameLoop.Run(() =>
{
    List<GameObject> buttons = new List<GameObject>();
    string screen = UpdateScene.Render(root, buttons);
    if (screen != shown)
    {
        Console.Write("----- frame " + Time.frameCount + Environment.NewLine + screen);
        shown = screen;
    }
    if (buttons.Count == 0 || !typed.TryTake(out string name))
    {
        return buttons.Count > 0 && typed.IsCompleted;
    }
    if (!UpdateScene.Click(root, name))
    {
        Console.WriteLine("no button " + name);
    }
    return false;
});
FrameLoop.UnloadScene();
return 0;
