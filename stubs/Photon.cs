// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon).
// A plain stand-in: only the members the plug-in and the host's part call. No network: the host
// sets who is in the room and who is master.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get { return TryGetValue(key, out object value) ? value : null; }
            set { base[key] = value; }
        }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public string NickName { get; set; }
        public int ActorNumber { get; }

        public Player(string nickName, int actorNumber)
        {
            NickName = nickName;
            ActorNumber = actorNumber;
        }
    }

    public class Room
    {
        public string Name { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public Room(string name) { Name = name; }

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (propertiesToSet == null) return false;
            foreach (KeyValuePair<object, object> kv in propertiesToSet)
            {
                if (kv.Value == null) CustomProperties.Remove(kv.Key);
                else CustomProperties[kv.Key] = kv.Value;
            }
            return true;
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; set; }
        public static Room CurrentRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static bool InRoom { get { return CurrentRoom != null; } }
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public Player Owner { get; set; }
    }

    public class MonoBehaviourPun : UnityEngine.MonoBehaviour
    {
        public PhotonView photonView { get { return GetComponent<PhotonView>(); } }
    }

    public struct PhotonMessageInfo
    {
        public Player Sender { get; }
        public PhotonView photonView { get; }

        // The server timestamp is taken for the signature's sake; nothing here reads it.
        public PhotonMessageInfo(Player sender, int timestamp, PhotonView view)
        {
            Sender = sender;
            photonView = view;
        }
    }
}
