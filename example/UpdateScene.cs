/*
 * Lays out the device's side of the update scene for the example and the tests. Build creates the
 * object tree that MiracleDownManager looks up by name, BuildApk packs the APK that
 * Application.dataPath points at, and PointAt aims the manager's three host fields at one server.
 * Render walks the tree as it stands and turns visible labels, sliders, childless panels and
 * buttons into text lines, collecting clickable objects as it goes. Click renders again, so it can
 * only press a button that is on screen. Build must run before MiracleDownManager is added,
 * because the stub's AddComponent calls Awake at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

/// <summary>
/// The host's part of the update scene: the scene that Init() looks up (shared/PROJECT.md), the APK, the
/// address settings, and the screen. The start and the tests use it alike.
/// </summary>
public static class UpdateScene
{
    public static GameObject Build()
    {
        GameObject root = new GameObject("MiracleDownManager");
        Add(root, "IsTestDownLoadObj").SetActive(false);
        GameObject downPanel = Add(root, "DownPanle", typeof(UIPanel));
        Add(Add(downPanel, "Sprite"), "Slider", typeof(UISlider));
        Add(downPanel, "loadLab", typeof(UILabel));
        GameObject downTips = Add(downPanel, "UIDownTips");
        Add(downTips, "Btn");
        Add(downTips, "Label_Info01", typeof(UILabel));
        Add(downTips, "Label_Info02", typeof(UILabel));
        GameObject errorTips = Add(downPanel, "ErrorDownTips");
        GameObject errorGrid = Add(errorTips, "Grid", typeof(UIGrid));
        Add(errorGrid, "Btn");
        Add(errorGrid, "RetryBtn");
        Add(errorTips, "Label_Info02", typeof(UILabel));
        GameObject appleTips = Add(downPanel, "AppleDownTips");
        GameObject appleGrid = Add(appleTips, "Grid");
        Add(appleGrid, "RetryBtn");
        Add(appleGrid, "Btn");
        Add(Add(root, "ShirePanle", typeof(UIPanel)), "GarreDexObj", typeof(UIPanel));
        // Hidden after their children are added, so Render skips each dialog and its buttons until
        // a script activates it.
        downTips.SetActive(false);
        errorTips.SetActive(false);
        appleTips.SetActive(false);
        // Not under root: it sits at the top of the scene and is found by its tag, so Render never
        // shows it.
        new GameObject("Loading").tag = "Loading";
        return root;
    }

    static GameObject Add(GameObject parent, string name, Type component = null)
    {
        GameObject child = new GameObject(name);
        // Setting parent appends to the parent's child list, so children keep the order they were
        // added in. Render lists buttons in that order, which is why the error grid reads "Btn,
        // RetryBtn" and the Apple grid the other way round.
        child.transform.parent = parent.transform;
        if (component != null)
        {
            child.AddComponent(component);
        }
        return child;
    }

    /// <summary>Zips the folder (assets/android/…) and the game logic (logic.bytes.a) into an APK.</summary>
    public static void BuildApk(string folder, string apk)
    {
        // Create mode will not open an existing file, so any APK already at that path is removed
        // first; File.Delete does nothing when there is none.
        File.Delete(apk);
        using ZipArchive zip = ZipFile.Open(apk, ZipArchiveMode.Create);
        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            zip.CreateEntryFromFile(file, Path.GetRelativePath(folder, file).Replace('\\', '/'));
        }
        zip.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, "Logic.dll"), "assets/android/logic.bytes.a");
    }

    /// <summary>Points the CDN and the version server at the address (ending in /).</summary>
    public static void PointAt(string address)
    {
        MiracleDownManager.staticHost = address;
        MiracleDownManager.static2Host = address;
        MiracleDownManager.centerHost = address;
    }

    /// <summary>What the screen shows, a line each: labels, the slider, the logo and the buttons that can be clicked.</summary>
    public static string Render(GameObject root, List<GameObject> buttons)
    {
        StringBuilder screen = new StringBuilder();
        foreach (Transform child in root.transform)
        {
            Render(child, child.gameObject.name, 1f, screen, buttons);
        }
        if (buttons.Count > 0)
        {
            screen.AppendLine("buttons: " + string.Join(", ", buttons.ConvertAll(button => button.name)));
        }
        return screen.ToString();
    }

    static void Render(Transform node, string path, float alpha, StringBuilder screen, List<GameObject> buttons)
    {
        UIPanel panel = node.GetComponent<UIPanel>();
        // Panel alphas multiply down the tree. A panel at 0, and every node under it, is skipped
        // like an inactive one, while 0.5 under 1 shows as 0.5.
        alpha *= panel == null ? 1f : panel.alpha;
        if (!node.gameObject.activeSelf || alpha <= 0f)
        {
            return;
        }
        UILabel label = node.GetComponent<UILabel>();
        UISlider slider = node.GetComponent<UISlider>();
        if (label != null && !string.IsNullOrEmpty(label.text))
        {
            screen.AppendLine(path + ": " + label.text);
        }
        if (slider != null)
        {
            screen.AppendLine(path + ": " + (slider.value * 100).ToString("0") + "%");
        }
        // A panel with no children is drawn as a logo, for example ShirePanle/GarreDexObj; panels
        // that hold others are only containers.
        if (panel != null && !node.GetEnumerator().MoveNext())
        {
            screen.AppendLine(path + ": logo, alpha " + alpha.ToString("0.0"));
        }
        if (node.GetComponent<UIEventListener>() != null)
        {
            buttons.Add(node.gameObject);
        }
        foreach (Transform child in node)
        {
            Render(child, path + "/" + child.gameObject.name, alpha, screen, buttons);
        }
    }

    /// <summary>Clicks the shown button of that name; false when none is shown.</summary>
    public static bool Click(GameObject root, string name)
    {
        List<GameObject> buttons = new List<GameObject>();
        Render(root, buttons);
        // Names repeat (Btn sits under both UIDownTips and ErrorDownTips), so the first shown
        // match in depth-first order is pressed. onClick runs at once on the caller's thread,
        // between frames.
        GameObject button = buttons.Find(shown => shown.name == name);
        button?.GetComponent<UIEventListener>().onClick(button);
        return button != null;
    }
}
