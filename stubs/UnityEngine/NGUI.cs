// Replacement for NGUI, not NGUI: only the members the game's scripts call.
using System;
using UnityEngine;

public class UILabel : MonoBehaviour
{
    public string text;
}

public class UISlider : MonoBehaviour
{
    public float value;
}

public class UIPanel : MonoBehaviour
{
    public float alpha = 1f;
}

public class UIGrid : MonoBehaviour
{
    public bool repositionNow;
}

public class UIEventListener : MonoBehaviour
{
    public delegate void VoidDelegate(GameObject go);

    /// <summary>Called with the object when it is clicked.</summary>
    public VoidDelegate onClick;

    public static UIEventListener Get(GameObject go) => go.GetComponent<UIEventListener>() ?? go.AddComponent<UIEventListener>();
}

/// <summary>Fades the UIPanel on its object to an alpha over a duration.</summary>
public class TweenAlpha : MonoBehaviour
{
    float from;
    float to;
    float duration;
    float startTime;

    public static TweenAlpha Begin(GameObject go, float duration, float alpha)
    {
        TweenAlpha tween = go.GetComponent<TweenAlpha>() ?? go.AddComponent<TweenAlpha>();
        tween.from = go.GetComponent<UIPanel>().alpha;
        tween.to = alpha;
        tween.duration = duration;
        tween.startTime = Time.realtimeSinceStartup;
        return tween;
    }

    void Update()
    {
        float done = duration > 0f ? Math.Min(1f, (Time.realtimeSinceStartup - startTime) / duration) : 1f;
        GetComponent<UIPanel>().alpha = from + (to - from) * done;
    }
}
