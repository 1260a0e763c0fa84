// Stand-in for the game's classes (Assembly-CSharp): GameNetworkManager (the session and its save file).
using GameNetcodeStuff;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;
    public bool isHostingGame;
    public bool gameHasStarted;
    public string currentSaveFileName = "LCSaveFile1";

    public void Awake()
    {
        Instance = this;
    }

    public void Start()
    {
    }

    public void Disconnect()
    {
        gameHasStarted = false;
    }

    // A new run: the game rewrites its own keys of the save; the stand-in's save holds none of them.
    public void ResetSavedGameValues()
    {
    }
}
