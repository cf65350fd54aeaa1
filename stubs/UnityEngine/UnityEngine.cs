// Stand-in for the Unity engine, so the scripts in src/ build and run outside it: only the
// members that src/ calls. Debug writes to the console; JsonUtility hands on to Newtonsoft.Json.
using System;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj);
    }

    public struct Vector2
    {
    }

    public struct Vector3
    {
    }

    public struct Quaternion
    {
    }
}
