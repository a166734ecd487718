// Stand-in for the game's (RoR2) global event manager: the server's damage and death events.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageReport> onServerDamageDealt;

        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }

        // The game keeps one manager for its whole life; it is made when first needed.
        internal static GlobalEventManager Ensure()
        {
            if (!instance)
            {
                var go = new GameObject("GlobalEventManager");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<GlobalEventManager>();
            }
            return instance;
        }

        internal static void ServerDamageDealt(DamageReport damageReport)
        {
            onServerDamageDealt?.Invoke(damageReport);
        }

        // A kill gives the killer's team experience, announces a player's death and raises the global death event.
        public void OnCharacterDeath(DamageReport damageReport)
        {
            if (!NetworkServer.active) return;
            CharacterBody victim = damageReport.victimBody;
            if (victim && damageReport.attackerTeamIndex != TeamIndex.None && damageReport.attackerTeamIndex != damageReport.victimTeamIndex && TeamManager.instance)
                TeamManager.instance.GiveTeamExperience(damageReport.attackerTeamIndex, (ulong)(victim.level * 10f));
            var controller = damageReport.victimMaster ? damageReport.victimMaster.playerCharacterMasterController : null;
            if (controller && controller.networkUser) OnPlayerCharacterDeath(damageReport, controller.networkUser);
            onCharacterDeathGlobal?.Invoke(damageReport);
        }

        private void OnPlayerCharacterDeath(DamageReport damageReport, NetworkUser victimNetworkUser)
        {
            string killer = damageReport.attackerBody ? damageReport.attackerBody.GetUserName() : "the planet";
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = "PLAYER_DEATH_QUOTE",
                paramTokens = new[] { victimNetworkUser.userName, killer }
            });
        }
    }
}
