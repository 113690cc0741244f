/*
 * A small working replacement of REPOLib's modules (REPOLib.Modules): item registration and
 * spawning, and networked events sent through Photon's stand-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Items
    {
        private static readonly List<Item> registered = new List<Item>();

        public static IReadOnlyList<Item> RegisteredItems => registered;

        /// <summary>
        /// Records the item and gives it its prefab reference; null when the attributes or their
        /// item are missing or the item is registered already.
        /// </summary>
        public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
        {
            Item item = itemAttributes?.item;
            if (item == null || registered.Any(r => r.name == item.name)) return null;
            item.prefab = new PrefabRef { Prefab = itemAttributes.gameObject };
            registered.Add(item);
            return item.prefab;
        }

        /// <summary>Instantiates the item's prefab there; in a room its view gets a fresh id.</summary>
        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
        {
            if (item?.prefab?.Prefab == null) return null;
            GameObject spawned = UnityEngine.Object.Instantiate(item.prefab.Prefab, position, rotation);
            PhotonView view = spawned.GetComponent<PhotonView>();
            if (view != null && PhotonNetwork.InRoom) view.ViewID = PhotonNetwork.AllocateViewID();
            return spawned;
        }
    }

    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseOthers = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
    }

    public class NetworkedEvent
    {
        private static readonly List<NetworkedEvent> all = new List<NetworkedEvent>();

        public static IReadOnlyList<NetworkedEvent> NetworkedEvents => all;

        public string Name { get; }
        public byte EventCode { get; }
        private readonly Action<EventData> handler;

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            Name = name;
            handler = eventAction;
            EventCode = (byte)(all.Count + 1);
            all.Add(this);
            PhotonNetwork.EventReceived += data =>
            {
                if (data.Code == EventCode) handler(data);
            };
        }

        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions) =>
            PhotonNetwork.RaiseEvent(EventCode, eventContent, raiseEventOptions, sendOptions);
    }
}
