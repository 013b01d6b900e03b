/*
 * The game stand-in's start, shared by the example and the tests: Boot makes the managers, the
 * local player (its PhotonView owned by the local player in a room), the UI counters on a
 * 1920x1080 canvas and the three money-bag prefabs. NextLevel replaces the level, Valuable places
 * a valuable named "Valuable <Name>" (scene view IDs in placing order, the same in every game),
 * Extraction an active extraction point, and Grab has the local player take hold of a valuable.
 */
using Photon.Pun;
using TMPro;
using UnityEngine;

public static class GameStart
{
    private static int sceneViews;

    public static void Boot()
    {
        sceneViews = 0;
        new GameObject("Managers", typeof(RunManager), typeof(StatsManager), typeof(RoundDirector), typeof(AssetManager),
            typeof(AudioManager), typeof(ChatManager), typeof(MenuManager));
        var avatar = new GameObject("Player", typeof(PhotonView), typeof(PlayerAvatar), typeof(PhysGrabber)).GetComponent<PlayerAvatar>();
        avatar.playerName = "Player";
        avatar.steamID = "76561190000000001";
        if (PhotonNetwork.InRoom)
        {
            avatar.photonView.Owner = PhotonNetwork.LocalPlayer;
            avatar.photonView.ViewID = PhotonNetwork.LocalPlayer.ActorNumber * 1000;
        }

        var canvas = new GameObject("HUD Canvas", typeof(RectTransform), typeof(Canvas));
        var root = (RectTransform)canvas.transform;
        root.sizeDelta = new Vector2(1920f, 1080f);
        root.anchoredPosition = new Vector2(960f, 540f);
        Counter<HealthUI>(root, "Health", -40f);
        Counter<EnergyUI>(root, "Energy", -100f);

        var assets = AssetManager.instance;
        assets.surplusValuableSmall = Bag("Surplus Valuable Small");
        assets.surplusValuableMedium = Bag("Surplus Valuable Medium");
        assets.surplusValuableBig = Bag("Surplus Valuable Big");
    }

    private static void Counter<T>(RectTransform root, string name, float y) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(root, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
        rt.sizeDelta = new Vector2(300f, 50f);
        rt.anchoredPosition = new Vector2(40f, y);
        var text = go.AddComponent<TextMeshProUGUI>();
        text.text = "100";
        text.fontSize = 48f;
        go.AddComponent<T>();
    }

    // A prefab is kept inactive, out of the scene; PUN finds it by its path under Resources.
    private static GameObject Bag(string name)
    {
        var go = new GameObject(name, typeof(PhotonView), typeof(PhysGrabObject), typeof(ValuableObject));
        go.SetActive(false);
        go.GetComponent<ValuableObject>().volumeType = ValuableVolume.Type.Medium;
        PhotonNetwork.Prefabs["Valuables/" + name] = go;
        return go;
    }

    public static void NextLevel()
    {
        if (LevelGenerator.Instance)
        {
            RunManager.instance.levelsCompleted++;
            Object.Destroy(LevelGenerator.Instance.gameObject);
        }
        foreach (var v in Object.FindObjectsOfType<ValuableObject>()) Object.Destroy(v.gameObject);
        foreach (var p in RoundDirector.instance.extractionPointList) Object.Destroy(p);
        RoundDirector.instance.extractionPointList.Clear();
        PlayerAvatar.instance.deadSet = false;
        new GameObject("Level Generator", typeof(LevelGenerator)).GetComponent<LevelGenerator>().Generated = true;
    }

    public static ValuableObject Valuable(string name, ValuableVolume.Type type, int value, Vector3 position)
    {
        var go = new GameObject("Valuable " + name, typeof(PhotonView), typeof(PhysGrabObject), typeof(ValuableObject));
        go.transform.position = position;
        go.GetComponent<PhotonView>().ViewID = ++sceneViews;
        var valuable = go.GetComponent<ValuableObject>();
        valuable.volumeType = type;
        valuable.dollarValueOverride = value;
        return valuable;
    }

    public static void Extraction(Vector3 position)
    {
        var go = new GameObject("Extraction Point", typeof(ExtractionPoint));
        go.transform.position = position;
        go.GetComponent<ExtractionPoint>().currentState = ExtractionPoint.State.Active;
        RoundDirector.instance.extractionPointList.Add(go);
    }

    public static void Grab(ValuableObject valuable)
    {
        var grabber = PhysGrabber.instance;
        grabber.ReleaseObject(-1);
        grabber.grabbed = true;
        grabber.grabbedPhysGrabObject = valuable.physGrabObject;
        valuable.physGrabObject.playerGrabbing.Add(grabber);
    }
}
