// Stand-in for the Unity engine: only what the plug-in and the game's stand-ins call. The game
// folder is the current directory.
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public class Object { }

    public class MonoBehaviour : Object
    {
        // Unity sends its messages (Awake, Start, OnDestroy) to private methods by name.
        public void SendMessage(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null);
    }

    public static class Application
    {
        public static string streamingAssetsPath => Path.Combine(Directory.GetCurrentDirectory(), "StreamingAssets");
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Resources
    {
        // No assets are packed here.
        public static Object Load(string path) => null;
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }

        public string text { get; }
    }
}
