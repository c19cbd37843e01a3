// Stand-in for the rest of the game, not the game: its logic assembly, which the APK ships as logic.bytes.a and
// AssemblyLoader starts.
using System;
using UnityEngine;

public class GameMain : MonoBehaviour
{
    void Start()
    {
        Console.WriteLine("GameMain: the game has started");
        Application.Quit();
    }
}
