/*
 * Serializable per-participant scoreboard record with ids, bot flag, name, kills, deaths, level,
 * life and connection state, protection time and a side that starts at -1.
 */
using System;

namespace ArenaPvP
{
    [Serializable]
    internal sealed class PlayerView
    {
        public uint UserId;
        public uint MasterId;
        public bool IsBot;
        public string Name;
        public int Kills;
        public int Deaths;
        public int Level;
        public bool Dead;
        public bool Online;
        public float Protection;
        public int Side = -1;
    }
}
