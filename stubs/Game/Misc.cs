// Stand-in for the game's classes (Assembly-CSharp and its firstpass assembly): ScanNodeProperties, IHittable,
// LevelWeatherType, and ES3 (Easy Save 3, the game's save system) kept in memory by file and key.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "";
    public string subText = "";
    public int nodeType;
    public int scrapValue;
    public int creatureScanID = -1;
    public int minRange = 1;
    public int maxRange = 20;
    public bool requiresLineOfSight = true;
}

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public enum LevelWeatherType
{
    None = -1,
    DustClouds = 0,
    Rainy = 1,
    Stormy = 2,
    Foggy = 3,
    Flooded = 4,
    Eclipsed = 5
}

// The save files live in memory for the life of the process.
public static class ES3
{
    private static readonly Dictionary<string, Dictionary<string, object>> Files = new Dictionary<string, Dictionary<string, object>>();

    public static bool KeyExists(string key, string filePath)
    {
        lock (Files)
        {
            return Files.TryGetValue(filePath ?? "", out Dictionary<string, object> file) && file.ContainsKey(key ?? "");
        }
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        lock (Files)
        {
            if (Files.TryGetValue(filePath ?? "", out Dictionary<string, object> file)
                && file.TryGetValue(key ?? "", out object value) && value is T typed)
            {
                return typed;
            }

            return defaultValue;
        }
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        lock (Files)
        {
            if (!Files.TryGetValue(filePath ?? "", out Dictionary<string, object> file))
            {
                file = new Dictionary<string, object>();
                Files[filePath ?? ""] = file;
            }

            file[key ?? ""] = value;
        }
    }
}

// The company moon's drop-off desk; only found (or not) by the plug-in.
public class DepositItemsDesk : Unity.Netcode.NetworkBehaviour
{
}
