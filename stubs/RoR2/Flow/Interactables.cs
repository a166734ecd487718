// Stand-in for the game's (RoR2) world interactables: interactor, chests, teleporter, stage exit, void fog and mission controllers.
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum Interactability
    {
        Disabled,
        ConditionsNotMet,
        Available
    }

    public interface IInteractable
    {
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
    }

    // Sits on a body; uses the interactables of an object.
    public partial class Interactor : MonoBehaviour
    {
        // Server: begins every available interaction on the object.
        public void AttemptInteraction(GameObject interactableObject)
        {
            // On a client this stub does nothing, whereas the game's Interactor sends the request
            // on to the server.
            if (!NetworkServer.active || !interactableObject) return;
            foreach (var interactable in interactableObject.GetComponents<IInteractable>())
                if (interactable.GetInteractability(this) == Interactability.Available) interactable.OnInteractionBegin(this);
        }
    }

    public partial class GenericDisplayNameProvider : MonoBehaviour
    {
        public string displayToken;
    }

    // A paid interactable (a chest): takes the activator's money and drops an item.
    public partial class PurchaseInteraction : NetworkBehaviour, IInteractable, Hologram.IHologramContentProvider
    {
        public int cost = 25;
        public bool available = true;
        public ItemTier dropTier = ItemTier.Tier1;

        public Interactability GetInteractability(Interactor activator)
        {
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            if (!available) return Interactability.Disabled;
            return body && body.master && body.master.money >= cost ? Interactability.Available : Interactability.ConditionsNotMet;
        }

        public void OnInteractionBegin(Interactor activator)
        {
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            if (!NetworkServer.active || !available || !body || !body.master || body.master.money < cost || !Run.instance) return;
            body.master.money -= (uint)cost;
            available = false;
            // This stub picks and drops the item itself, whereas the game's PurchaseInteraction
            // only takes the cost and raises its purchase event, leaving the drop to other
            // components.
            var items = Run.instance.availableItems.Where(i => ItemCatalog.GetItemDef(i).tier == dropTier).ToList();
            if (items.Count == 0) return;
            var item = Run.instance.stageRng.NextElementUniform(items);
            PickupDropletController.CreatePickupDroplet(new UniquePickup(PickupCatalog.FindPickupIndex(item)), transform.position + Vector3.up, transform.forward * 5f);
        }
    }

    // The stage's exit: charged by a first interaction, used by a second.
    public partial class TeleporterInteraction : NetworkBehaviour, IInteractable
    {
        public enum ActivationState
        {
            Idle,
            Charging,
            Charged
        }

        public static TeleporterInteraction instance { get; private set; }
        public float chargeDuration = 30f;
        public float chargeFraction;
        public ActivationState activationState;

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        public Interactability GetInteractability(Interactor activator) =>
            activationState == ActivationState.Charging ? Interactability.ConditionsNotMet : Interactability.Available;

        public void OnInteractionBegin(Interactor activator)
        {
            if (!NetworkServer.active) return;
            if (activationState == ActivationState.Idle)
            {
                activationState = ActivationState.Charging;
                var body = activator ? activator.GetComponent<CharacterBody>() : null;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "TELEPORTER_ACTIVATED", paramTokens = new[] { body ? body.GetUserName() : "Someone" } });
            }
            else if (activationState == ActivationState.Charged)
            {
                var exit = GetComponent<SceneExitController>();
                if (exit) exit.Begin();
            }
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || activationState != ActivationState.Charging) return;
            // Charging here runs on a fixed timer with nobody near, whereas the game charges
            // through a holdout zone at a rate set by the players inside its radius.
            chargeFraction = Mathf.Min(1f, chargeFraction + Time.fixedDeltaTime / chargeDuration);
            if (chargeFraction < 1f) return;
            activationState = ActivationState.Charged;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "The teleporter is charged." });
        }
    }

    // Leaves the stage for the run's next stage.
    public partial class SceneExitController : MonoBehaviour
    {
        public bool isRunning;

        public void Begin()
        {
            if (!NetworkServer.active || isRunning || !Run.instance) return;
            isRunning = true;
            // This stub moves to the next stage at once, whereas the game's SceneExitController
            // first steps through its exit states.
            Run.instance.PickNextStageScene();
            Run.instance.AdvanceStage(Run.instance.nextStageScene);
        }
    }

    // Void fog: once a second it hurts every player body by a share of its full health.
    public partial class FogDamageController : NetworkBehaviour
    {
        public float healthFractionPerSecond = 0.05f;
        public float tickPeriodSeconds = 1f;
        private bool fogActive = true;
        private float timer;

        public void SetActive(bool active) => fogActive = active;

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !fogActive) return;
            timer += Time.fixedDeltaTime;
            if (timer < tickPeriodSeconds) return;
            timer -= tickPeriodSeconds;
            // This stub hurts player bodies everywhere at a flat rate, whereas the game's fog
            // spares bodies inside its safe zones and ramps damage the longer a body stays out.
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive || !body.isPlayerControlled) continue;
                body.healthComponent.TakeDamage(new DamageInfo
                {
                    damage = body.healthComponent.fullHealth * healthFractionPerSecond * tickPeriodSeconds,
                    position = body.corePosition,
                    damageType = DamageType.BypassArmor
                });
            }
        }
    }

    // A stage objective; the plug-in finds mission controllers by their type names alone.
    public abstract partial class StageMissionController : NetworkBehaviour
    {
    }

    public partial class VoidStageMissionController : StageMissionController
    {
    }

    public partial class MoonBatteryMissionController : StageMissionController
    {
    }

    public partial class VoidRaidGauntletController : NetworkBehaviour
    {
        private void Start()
        {
            if (NetworkServer.active) Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "The gauntlet opens." });
        }
    }
}

namespace RoR2.Hologram
{
    // Something that shows a floating text (a price) above itself.
    public interface IHologramContentProvider
    {
    }
}
