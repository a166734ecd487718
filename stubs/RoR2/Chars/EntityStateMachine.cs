// Stand-in for the game's (RoR2) entity state machine, state type references and state catalog.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public partial class EntityStateMachine : MonoBehaviour
    {
        public partial struct CommonComponentCache
        {
            public readonly CharacterBody characterBody;
            public readonly HealthComponent healthComponent;
            public readonly TeamComponent teamComponent;
            public readonly InputBankTest inputBank;
            public readonly CharacterMotor characterMotor;
            public readonly SkillLocator skillLocator;

            public CommonComponentCache(GameObject gameObject)
            {
                characterBody = gameObject.GetComponent<CharacterBody>();
                healthComponent = gameObject.GetComponent<HealthComponent>();
                teamComponent = gameObject.GetComponent<TeamComponent>();
                inputBank = gameObject.GetComponent<InputBankTest>();
                characterMotor = gameObject.GetComponent<CharacterMotor>();
                skillLocator = gameObject.GetComponent<SkillLocator>();
            }
        }

        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        public CommonComponentCache commonComponents;
        private EntityState nextState;

        public EntityState state { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        private void Awake()
        {
            commonComponents = new CommonComponentCache(gameObject);
            state = new Uninitialized { outer = this };
        }

        // The first state is entered here, before the first frame.
        private void Start()
        {
            if (nextState == null && state is Uninitialized)
                SetState(EntityStateCatalog.InstantiateState(ref initialStateType) ?? new Idle());
        }

        private void Update() { state?.Update(); }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void OnDestroy() { state?.OnExit(); }

        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        public void SetNextState(EntityState newNextState)
        {
            if (newNextState != null) newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain()
        {
            SetNextState(EntityStateCatalog.InstantiateState(ref mainStateType) ?? new Idle());
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (state != null && state.GetMinimumInterruptPriority() > interruptPriority) return false;
            SetNextState(newNextState);
            return true;
        }
    }

    public static partial class EntityStateCatalog
    {
        /// <summary>
        /// Creates the state with its parameterless constructor only. The game's catalog also
        /// applies the field values configured for each state type, so static or instance settings
        /// stay at their code defaults here.
        /// </summary>
        public static EntityState InstantiateState(Type stateType)
        {
            return stateType != null && typeof(EntityState).IsAssignableFrom(stateType) && !stateType.IsAbstract
                ? (EntityState)Activator.CreateInstance(stateType) : null;
        }

        public static EntityState InstantiateState(ref SerializableEntityStateType serializableStateType)
        {
            return InstantiateState(serializableStateType.stateType);
        }
    }
}

namespace EntityStates
{
    [Serializable]
    public partial struct SerializableEntityStateType
    {
        public string typeName;

        public SerializableEntityStateType(Type stateType) { typeName = stateType?.AssemblyQualifiedName; }

        public Type stateType
        {
            get { return string.IsNullOrEmpty(typeName) ? null : Type.GetType(typeName); }
            set { typeName = value?.AssemblyQualifiedName; }
        }
    }
}
