/*
 * Defines serializable lobby voting state: map entries, a LobbyView snapshot in which -1 means no
 * vote or selection, and VoteMessage, which writes a user id, a map and a mode flag in a fixed
 * order.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace ArenaPvP {
    [Serializable]
    internal sealed class MapView {
        public int Index;
        public int Votes;
        public string Name;
        public string InternalName;
    }

    // LobbyView is a serialized snapshot, so every collection must be safe to replace wholesale.
    [Serializable]
    internal sealed class LobbyView {
        public uint UserId;
        public int SelectedMode;
        public int VotedMap = -1;
        public int SelectedMap = -1;
        public int VotedMode = -1;
        /// <summary>
        /// One vote counter per mode slot, three by default.
        /// </summary>
        public int[] ModeVotes = new int[3];
        public MapView[] Maps = new MapView[0];
    }

    internal sealed class VoteMessage : MessageBase {
        internal uint UserId;
        internal int Map;
        internal bool Mode;
        /// <summary>
        /// Deserialize must read the three fields in this same order and width: uint, int, bool.
        /// </summary>
        public override void Serialize(NetworkWriter writer) {
            writer.Write(UserId);
            writer.Write(Map);
            writer.Write(Mode);
        }
        public override void Deserialize(NetworkReader reader) {
            UserId = reader.ReadUInt32();
            Map = reader.ReadInt32();
            Mode = reader.ReadBoolean();
        }
    }
}
