// Stand-in for the game's classes (Assembly-CSharp and its firstpass assembly): ScanNodeProperties, IHittable,
// LevelWeatherType, and ES3 (Easy Save 3, the game's save system) keeping keys in a file per save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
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

// Each save is one file of keys in the save folder the host sets, read and written on every call, so what
// one run saved is there on the next start.
public static class ES3
{
    private static readonly object Gate = new object();

    // The game's save folder; the host sets it.
    public static string StandInSaveFolder = "";

    public static bool KeyExists(string key, string filePath)
    {
        lock (Gate)
        {
            return Read(filePath).ContainsKey(key ?? "");
        }
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        lock (Gate)
        {
            if (!Read(filePath).TryGetValue(key ?? "", out string value))
            {
                return defaultValue;
            }

            try
            {
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        lock (Gate)
        {
            Dictionary<string, string> file = Read(filePath);
            file[key ?? ""] = Convert.ToString(value, CultureInfo.InvariantCulture);
            var root = new XElement("save");
            foreach (KeyValuePair<string, string> pair in file)
            {
                root.Add(new XElement("key", new XAttribute("name", pair.Key), pair.Value));
            }

            string path = PathOf(filePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            root.Save(path);
        }
    }

    private static Dictionary<string, string> Read(string filePath)
    {
        var file = new Dictionary<string, string>();
        string path = PathOf(filePath);
        if (File.Exists(path))
        {
            foreach (XElement key in XElement.Load(path).Elements("key"))
            {
                file[(string)key.Attribute("name") ?? ""] = key.Value;
            }
        }

        return file;
    }

    private static string PathOf(string filePath)
    {
        return Path.GetFullPath(Path.Combine(StandInSaveFolder ?? "", filePath ?? ""));
    }
}

// The company moon's drop-off desk; only found (or not) by the plug-in.
public class DepositItemsDesk : Unity.Netcode.NetworkBehaviour
{
}
