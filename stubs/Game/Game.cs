/*
 * Stand-in for the game's own classes (Assembly-CSharp): the fields and members the plugin reads,
 * with each manager's singleton set in Awake. Nothing of the game's play is here: no physics, no
 * AI, no rendering. SemiFunc follows Photon for multiplayer and prints each focus message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string playerName, steamID;
    public bool deadSet, isDisabled;
    public PhotonView photonView;

    private void Awake()
    {
        instance = this;
        photonView = GetComponent<PhotonView>();
    }
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public PlayerAvatar playerAvatar;

    private void Awake()
    {
        instance = this;
        playerAvatar = GetComponent<PlayerAvatar>();
    }

    public void ReleaseObject(int photonViewID, float disableTimer = 0.1f)
    {
        if (grabbedPhysGrabObject) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbed = false;
        grabbedPhysGrabObject = null;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing;
    public Vector3 spawnTorque;

    private void Awake() => playerGrabbing = new List<PhysGrabber>();

    public void DestroyPhysGrabObject()
    {
        if (SemiFunc.IsMultiplayer()) PhotonNetwork.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class ValuableVolume
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
}

public class ValuableObject : MonoBehaviour
{
    public ValuableVolume.Type volumeType;
    public int dollarValueOverride;
    public float dollarValueCurrent;
    public PhysGrabObject physGrabObject;
    public PhotonView photonView;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        photonView = GetComponent<PhotonView>();
    }

    private void Start()
    {
        if (dollarValueOverride > 0) dollarValueCurrent = dollarValueOverride;
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active }
    public State currentState;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    private void Awake() => Instance = this;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;
    private void Awake() => instance = this;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> playerUpgradeStrength = new();
    private void Awake() => instance = this;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<GameObject> extractionPointList = new();
    private void Awake() => instance = this;
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public GameObject surplusValuableSmall, surplusValuableMedium, surplusValuableBig;
    private void Awake() => instance = this;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup = new() { name = "Sound Master" };
    private void Awake() => instance = this;
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public bool chatActive;
    private void Awake() => instance = this;
}

public class MenuPage : MonoBehaviour { }

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MenuPage currentMenuPage;
    private void Awake() => instance = this;
}

public class EnergyUI : MonoBehaviour
{
    public static EnergyUI instance;
    public TextMeshProUGUI Text;

    private void Awake()
    {
        instance = this;
        Text = GetComponent<TextMeshProUGUI>();
    }
}

public class HealthUI : MonoBehaviour
{
    public static HealthUI instance;
    public TextMeshProUGUI Text;

    private void Awake()
    {
        instance = this;
        Text = GetComponent<TextMeshProUGUI>();
    }
}

public static class SemiFunc
{
    public static bool RunIsLevel() => LevelGenerator.Instance && LevelGenerator.Instance.Generated;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.MasterClient == PhotonNetwork.LocalPlayer;

    public static List<PlayerAvatar> PlayerGetList() => UnityEngine.Object.FindObjectsOfType<PlayerAvatar>().ToList();

    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;

    /// <summary>
    /// Unlike the game, which shows the message on screen in the given colors for the given time,
    /// this stub only writes it to the console with a "[focus] " prefix and ignores both colors and
    /// the time.
    /// </summary>
    public static void UIFocusText(string message, Color mainColor, Color flashColor, float time = 3f)
        => Console.WriteLine("[focus] " + message);
}
