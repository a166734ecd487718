// Stand-in for the game's (RoR2) vehicles: the seat a body rides in and Seeker's Sojourn vehicle.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class VehicleSeat : NetworkBehaviour, IInteractable
    {
        public bool disableInteraction;
        public CharacterBody currentPassengerBody { get; private set; }
        public InputBankTest currentPassengerInputBank => currentPassengerBody ? currentPassengerBody.inputBank : null;
        public bool hasPassenger => currentPassengerBody;

        public Interactability GetInteractability(Interactor activator) =>
            disableInteraction ? Interactability.Disabled : hasPassenger ? Interactability.ConditionsNotMet : Interactability.Available;
        public void OnInteractionBegin(Interactor activator) { if (activator) AssignPassenger(activator.gameObject); }

        public void AssignPassenger(GameObject bodyObject)
        {
            if (NetworkServer.active && bodyObject && !currentPassengerBody) SetPassengerInternal(bodyObject);
        }

        public void EjectPassenger()
        {
            if (NetworkServer.active && currentPassengerBody) SetPassengerInternal(null);
        }

        // The passenger's request to leave, sent to the server.
        public void CallCmdEjectPassenger()
        {
            // Calls CmdEjectPassenger directly in this process instead of sending a command to the
            // server as UNet Cmd calls do, so on a client, where NetworkServer is not active, the
            // passenger stays seated.
            CmdEjectPassenger();
        }

        private void CmdEjectPassenger() { EjectPassenger(); }

        private void SetPassengerInternal(GameObject newPassengerBodyObject)
        {
            if (currentPassengerBody && currentPassengerBody.currentVehicle == this) currentPassengerBody.currentVehicle = null;
            currentPassengerBody = newPassengerBodyObject ? newPassengerBodyObject.GetComponent<CharacterBody>() : null;
            if (currentPassengerBody) currentPassengerBody.currentVehicle = this;
        }

        private void FixedUpdate()
        {
            if (currentPassengerBody) currentPassengerBody.transform.position = transform.position;
            else if (currentPassengerBody is not null) currentPassengerBody = null;
        }

        private void OnDestroy()
        {
            if (currentPassengerBody && currentPassengerBody.currentVehicle == this) currentPassengerBody.currentVehicle = null;
        }
    }

    // Flies the passenger along its aim, hitting enemies on the way, and ends (ejecting the passenger) when time runs out or on a crash.
    public partial class SojournVehicleBase : MonoBehaviour
    {
        public bool detonateOnCollision = true;
        public float duration = 4f;
        public float speed = 30f;
        public float damage = 30f;
        public float radius = 3f;
        private float age;
        private OverlapAttack overlapAttack;
        private VehicleSeat seat;

        private void Awake()
        {
            seat = GetComponent<VehicleSeat>();
            overlapAttack = new OverlapAttack();
        }

        // host control: the body boards a new vehicle where it stands, as the skill that calls one does; null if it cannot.
        public static SojournVehicleBase Launch(CharacterBody passenger)
        {
            if (!NetworkServer.active || !passenger || passenger.currentVehicle) return null;
            var go = new GameObject("SojournVehicle", typeof(NetworkIdentity));
            go.transform.position = passenger.transform.position + Vector3.up;
            var seat = go.AddComponent<VehicleSeat>();
            seat.disableInteraction = true;
            var vehicle = go.AddComponent<SojournVehicleBase>();
            NetworkServer.Spawn(go);
            seat.AssignPassenger(passenger.gameObject);
            return vehicle;
        }

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            CharacterBody passenger = seat ? seat.currentPassengerBody : null;
            if (passenger)
            {
                Vector3 aim = passenger.inputBank ? passenger.inputBank.aimDirection : transform.forward;
                transform.position += aim * speed * Time.fixedDeltaTime;
                if (NetworkServer.active)
                {
                    overlapAttack.attacker = passenger.gameObject;
                    overlapAttack.inflictor = gameObject;
                    overlapAttack.teamIndex = passenger.teamComponent ? passenger.teamComponent.teamIndex : TeamIndex.None;
                    overlapAttack.damage = damage;
                    overlapAttack.Fire(transform.position, radius);
                }
            }
            if (age >= duration || transform.position.y < 0f) End();
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (detonateOnCollision) End();
        }

        private void End()
        {
            if (!NetworkServer.active) return;
            if (seat) seat.EjectPassenger();
            Destroy(gameObject);
        }
    }
}
