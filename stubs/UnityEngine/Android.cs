// Stand-in for the Android side of the device, not Android: the game's activity, with the two calls the
// scripts make of it.
using System;
using System.IO;

namespace UnityEngine
{
    public class AndroidJavaObject
    {
        public void Call(string methodName, params object[] args)
        {
            if (methodName == "GetLeftMemory")
            {
                // the Java side answers through UnitySendMessage, which arrives at the next frame
                string megabytes = FreeMegabytes().ToString();
                FrameLoop.Post(() => GameObject.scene.FindAll(go => go.transform.parent == null)
                    .ForEach(root => root.SendMessage("Java2Unity_Memory", megabytes)));
            }
            else if (methodName == "Unity2Java_BreakPoint")
            {
                Console.WriteLine("Unity2Java_BreakPoint: " + args[0]);
            }
        }

        /// <summary>The free megabytes of the file system that holds persistentDataPath.</summary>
        static long FreeMegabytes()
        {
            DirectoryInfo folder = new DirectoryInfo(Application.persistentDataPath);
            while (!folder.Exists)
            {
                folder = folder.Parent;
            }
            return new DriveInfo(folder.FullName).AvailableFreeSpace / (1024 * 1024);
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className)
        {
        }

        /// <summary>currentActivity, the only static the scripts ask for.</summary>
        public T GetStatic<T>(string fieldName) where T : AndroidJavaObject, new() => new T();
    }
}
