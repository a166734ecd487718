// Stand-in for the optional drop-in plug-in (GUID com.niwith.DropInMultiplayer): catch-up items for players joining a run.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using RoR2;
using UnityEngine.Networking;

namespace DropInMultiplayer
{
    [BepInPlugin("com.niwith.DropInMultiplayer", "DropInMultiplayer", "2.0.0")]
    public partial class DropInMultiplayer : BaseUnityPlugin
    {
        static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("DropInMultiplayer");
        static readonly ItemTier[] catchUpTiers = { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3 };
        readonly HashSet<NetworkUser> known = new HashSet<NetworkUser>();

        private void Awake()
        {
            Run.onRunStartGlobal += RememberStartingUsers;
        }

        private void OnDestroy()
        {
            Run.onRunStartGlobal -= RememberStartingUsers;
        }

        // Users present when the run starts need no catch-up.
        private void RememberStartingUsers(Run run)
        {
            known.Clear();
            known.UnionWith(NetworkUser.readOnlyInstancesList);
        }

        // Server: a user who joined the running game gets catch-up items once its master exists.
        private void FixedUpdate()
        {
            if (!NetworkServer.active || !Run.instance) return;
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList.ToArray())
                if (user && user.master && known.Add(user)) GiveCatchUpItems(user);
        }

        // Per tier (white, green, red): items of the run's pool until the user holds the other players' average.
        private static void GiveCatchUpItems(NetworkUser user)
        {
            Inventory inventory = user.master ? user.master.inventory : null;
            if (!inventory || !Run.instance) return;
            Inventory[] others = NetworkUser.readOnlyInstancesList.Where(u => u != user && u.master && u.master.inventory).Select(u => u.master.inventory).ToArray();
            if (others.Length == 0) return;
            var random = new System.Random((int)Run.instance.seed ^ (int)user.id.value);
            int given = 0;
            foreach (ItemTier tier in catchUpTiers)
            {
                ItemIndex[] pool = Run.instance.availableItems.Where(i => ItemCatalog.GetItemDef(i).tier == tier).OrderBy(i => i).ToArray();
                if (pool.Length == 0) continue;
                int missing = others.Sum(o => TierCount(o, tier)) / others.Length - TierCount(inventory, tier);
                for (; missing > 0; missing--, given++) inventory.GiveItem(pool[random.Next(pool.Length)]);
            }
            log.LogInfo("Gave " + given + " catch-up items to " + user.userName + ".");
        }

        private static int TierCount(Inventory inventory, ItemTier tier)
        {
            int count = 0;
            for (int i = 0; i < ItemCatalog.itemCount; i++)
                if (ItemCatalog.GetItemDef((ItemIndex)i).tier == tier) count += inventory.GetItemCountPermanent((ItemIndex)i);
            return count;
        }
    }
}
