// Stand-in for the game's (RoR2) character controllers: player master controller, input bank and motor.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = instancesList.AsReadOnly();
        private static readonly KeyCode[] buttonKeys =
        {
            KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.LeftShift, KeyCode.R, KeyCode.Space, KeyCode.E, KeyCode.Q, KeyCode.LeftControl
        };
        private bool[] buttons = new bool[8];
        private Vector3 move;
        private bool suppressUntilReleased;

        public NetworkUser networkUser { get; private set; }
        public CharacterMaster master { get; private set; }
        public CharacterBody body => master ? master.GetBody() : null;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
            buttons = new bool[8];
        }

        private void OnEnable() { instancesList.Add(this); }
        private void OnDisable() { instancesList.Remove(this); }

        public void LinkToNetworkUserServer(NetworkUser user)
        {
            networkUser = user;
        }

        private void Update() { PollInputToButtonBuffers(); }

        // The local player's keys: skills on Mouse0, Mouse1, LeftShift and R; jump Space, interact E, equipment Q, sprint LeftControl; move WASD.
        private void PollInputToButtonBuffers()
        {
            if (!networkUser || networkUser.localUser == null) return;
            bool any = false;
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i] = Input.GetKey(buttonKeys[i]);
                any |= buttons[i];
            }
            move = new Vector3((Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f), 0f,
                (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f));
            if (!suppressUntilReleased) return;
            if (any) for (int i = 0; i < buttons.Length; i++) buttons[i] = false;
            else suppressUntilReleased = false;
        }

        private void SuppressAllButtonsUntilReleased()
        {
            suppressUntilReleased = true;
            for (int i = 0; i < buttons.Length; i++) buttons[i] = false;
        }

        private void FixedUpdate()
        {
            if (!networkUser || networkUser.localUser == null) return;
            CharacterBody current = body;
            InputBankTest bank = current ? current.inputBank : null;
            if (!bank) return;
            bank.skill1.PushState(buttons[0]);
            bank.skill2.PushState(buttons[1]);
            bank.skill3.PushState(buttons[2]);
            bank.skill4.PushState(buttons[3]);
            bank.jump.PushState(buttons[4]);
            bank.interact.PushState(buttons[5]);
            bank.activateEquipment.PushState(buttons[6]);
            bank.sprint.PushState(buttons[7]);
            bank.moveVector = move;
        }
    }

    public partial class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
            }
        }

        public ButtonState skill1, skill2, skill3, skill4, jump, interact, activateEquipment, sprint;
        public Vector3 moveVector;
        private Vector3 aim = Vector3.forward;

        public Vector3 aimDirection
        {
            get { return aim; }
            set { if (value.sqrMagnitude > 0f) aim = value.normalized; }
        }
    }

    // Moves the body on flat ground at y = 0: walking along moveDirection, jumping and falling.
    public partial class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public Vector3 moveDirection;
        public bool isGrounded = true;
        public float jumpSpeed = 15f;
        private CharacterBody body;

        private void Awake() { body = GetComponent<CharacterBody>(); }

        public void Jump()
        {
            if (isGrounded) velocity.y = jumpSpeed;
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            float speed = body ? body.moveSpeed : 7f;
            velocity.x = moveDirection.x * speed;
            velocity.z = moveDirection.z * speed;
            // Gravity here is a fixed 30 units per second squared and there is no collision,
            // unlike the game's physics-driven motor.
            if (!isGrounded || velocity.y > 0f) velocity.y -= 30f * dt;
            Vector3 next = transform.position + velocity * dt;
            isGrounded = next.y <= 0f;
            if (isGrounded)
            {
                next.y = 0f;
                velocity.y = 0f;
            }
            transform.position = next;
        }
    }
}
