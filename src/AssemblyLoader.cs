using System.Reflection;
using System.IO;
using UnityEngine;

/// <summary>
/// 加载游戏逻辑: loads logic.bytes.a, the game logic's assembly, from storage and starts its GameMain.
/// </summary>
public class AssemblyLoader : MonoBehaviour
{
    void Start()
    {
        byte[] bytes = File.ReadAllBytes(Application.persistentDataPath + "/logic.bytes.a");
        Assembly logic = Assembly.Load(bytes);
        gameObject.AddComponent(logic.GetType("GameMain"));
    }
}
