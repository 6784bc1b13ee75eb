// Stand-in for the game's own classes (global namespace) that the plug-in calls. Plain: the members the
// plug-in calls and the few the host's part needs to build and run a level. What a player would see
// (chat bubbles, the truck screen, the host's screen, doors, guns, extraction buttons) is printed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

/// <summary>
/// Each singleton, such as RoundDirector.instance or TruckScreenText.instance, is set only in that
/// class's Awake, so it stays null until an object carrying that component has woken. SemiFunc
/// finds avatars by scanning every PlayerAvatar in the scene and matching its PhotonView's Owner,
/// so PlayerAvatarLocal gives null when no avatar's owner is PhotonNetwork.LocalPlayer.
/// TruckScreenText types a scripted page two characters per Update and keeps only the last twelve
/// lines, so the 26-character lobby page takes 13 frames.
/// </summary>
public class PlayerAvatar : MonoBehaviourPun
{
    public string playerName;
    public bool isDisabled;

    // The game's chat entry: shows the bubble and delivers the RPC as the network does on the host.
    public void ChatMessageSend(string _message, object _extra = null)
    {
        Console.WriteLine("[chat] " + playerName + ": " + _message);
        ChatMessageSendRPC(_message, new PhotonMessageInfo(photonView.Owner, 0, photonView));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSendRPC(string _message, PhotonMessageInfo _info) { }
}

public static class SemiFunc
{
    static readonly PhysicMaterial GrabMaterial = new PhysicMaterial("PhysGrabObject");

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static List<PlayerAvatar> PlayerGetAll() => UnityEngine.Object.FindObjectsOfType<PlayerAvatar>().ToList();
    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player player) => PlayerGetAll().FirstOrDefault(p => p.photonView.Owner == player);
    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatarGetFromPhotonPlayer(PhotonNetwork.LocalPlayer);
    public static PhysicMaterial PhysicMaterialPhysGrabObject() => GrabMaterial;
    public static void UIBigMessage(string message, string emoji, float size, Color colorMain, Color colorFlash) => Console.WriteLine("[host screen] " + message);
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public Rigidbody rb;
    void Awake() { rb = GetComponent<Rigidbody>(); }
}

public class PhysGrabber : MonoBehaviour { public PlayerAvatar playerAvatar; }

public class PhysGrabCart : MonoBehaviour
{
    public bool isSmallCart;
    public Transform inCart;
    public List<Collider> capsuleColliders = new List<Collider>(), cartInside = new List<Collider>();
    public PhysicMaterial physMaterialSlippery = new PhysicMaterial("Slippery"), physMaterialNormal = new PhysicMaterial("Normal");
    public PhysGrabObject physGrabObject;
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { physGrabObject = GetComponent<PhysGrabObject>(); }
}

public class PhysGrabHinge : MonoBehaviour
{
    public bool broken, dead;
    public void DestroyHinge() { broken = true; Console.WriteLine("[door] " + name + " smashed"); }
}

public class ItemGun : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Misfire() => Console.WriteLine("[gun] misfire");
}

public class ValuableObject : MonoBehaviour { public float dollarValueCurrent; }

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success }
    public State currentState;
    public bool isLocked;
    public void OnClick() { currentState = State.Active; Console.WriteLine("[extraction] " + name + " button pressed"); }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<GameObject> extractionPointList = new List<GameObject>();
    void Awake() { instance = this; }
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;
    void Awake() { instance = this; }
}

public class TruckHealer : MonoBehaviour
{
    public static TruckHealer instance;
    void Awake() { instance = this; }
}

public class Level { public string name; }

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public int levelsCompleted;
    void Awake() { instance = this; }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }
    public static GameDirector instance;
    public gameState currentState;
    void Awake() { instance = this; }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    void Awake() { Instance = this; }
}

public class RoomVolume : MonoBehaviour { public bool Truck, Extraction; }
public class Module : MonoBehaviour { }
public class EnemyParent : MonoBehaviour { public string enemyName; }
public class EnemyRigidbody : MonoBehaviour { }
public class Enemy : MonoBehaviour { }
public class PlayerTumble : MonoBehaviour { }

// The truck monitor. Custom messages show at once; the game's scripted pages are typed a few letters
// a frame, and a page is printed once the screen shows it whole.
public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;
    public TextMeshProUGUI textMesh;
    public bool isTyping;
    public string page = "";
    int shown;

    void Awake() { instance = this; textMesh = gameObject.AddComponent<TextMeshProUGUI>(); }

    public void MessageSendCustom(string playerName, string message, int emoji)
    {
        textMesh.text += (textMesh.text.Length > 0 ? "\n" : "") + message;
        CheckTextMeshLines();
        Console.WriteLine("[truck] " + message);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeTextTyping() { InitializeTextTypingLogic(); /* and the page's voice */ }

    public void InitializeTextTypingLogic() { shown = 0; isTyping = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LobbyScreenStartLogic() { page = "Welcome back to the lobby."; InitializeTextTypingLogic(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (isTyping)
        {
            TypingUpdate();
            if (!isTyping && textMesh.text.EndsWith(page)) Console.WriteLine("[truck] " + page);
        }
        CheckTextMeshLines();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TypingUpdate()
    {
        int n = Math.Min(2, page.Length - shown);
        textMesh.text += (shown == 0 && textMesh.text.Length > 0 ? "\n" : "") + page.Substring(shown, n);
        shown += n;
        if (shown >= page.Length) isTyping = false;
    }

    void CheckTextMeshLines()
    {
        string[] lines = textMesh.text.Split('\n');
        if (lines.Length > 12) textMesh.text = string.Join("\n", lines.Skip(lines.Length - 12));
    }
}
