// Stand-in for the game's entity states (namespace EntityStates): base states, character main, skill states and the states src names.
using System;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority
    {
        Any = 0,
        Skill = 1,
        PrioritySkill = 2,
        Pain = 3,
        Stun = 4,
        Frozen = 5,
        Vehicle = 8,
        Death = 9
    }

    public partial class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public float age;

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => outer.commonComponents.characterBody;
        protected HealthComponent healthComponent => outer.commonComponents.healthComponent;
        protected TeamComponent teamComponent => outer.commonComponents.teamComponent;
        protected InputBankTest inputBank => outer.commonComponents.inputBank;
        protected CharacterMotor characterMotor => outer.commonComponents.characterMotor;
        protected SkillLocator skillLocator => outer.commonComponents.skillLocator;
        protected bool isAuthority => Util.HasEffectiveAuthority(gameObject);

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Any; }
    }

    public partial class Uninitialized : EntityState
    {
    }

    public partial class Idle : EntityState
    {
    }

    public partial class BaseState : EntityState
    {
        protected float damageStat => characterBody ? characterBody.damage : 0f;
        protected float attackSpeedStat => characterBody ? characterBody.attackSpeed : 1f;
    }

    // Walking, jumping and the four skill buttons of a body with authority.
    public partial class GenericCharacterMain : BaseState
    {
        /// <summary>
        /// Only movement, jump and the four skill buttons are handled here. The sprint button is
        /// pushed into the input bank but never read, unlike the game's main state, which turns it
        /// into sprinting.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!inputBank) return;
            if (characterMotor)
            {
                characterMotor.moveDirection = inputBank.moveVector;
                if (inputBank.jump.justPressed) characterMotor.Jump();
            }
            if (!isAuthority || !skillLocator) return;
            if (inputBank.skill1.down && skillLocator.primary) skillLocator.primary.ExecuteIfReady();
            if (inputBank.skill2.down && skillLocator.secondary) skillLocator.secondary.ExecuteIfReady();
            if (inputBank.skill3.down && skillLocator.utility) skillLocator.utility.ExecuteIfReady();
            if (inputBank.skill4.down && skillLocator.special) skillLocator.special.ExecuteIfReady();
        }
    }

    // A skill's hit: the nearest enemy body within range in the aim direction takes the skill's damage.
    public partial class SkillAttack : BaseState
    {
        public GenericSkill activatorSkillSlot;
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = 0.3f / Mathf.Max(0.1f, attackSpeedStat);
            SkillDef def = activatorSkillSlot ? activatorSkillSlot.skillDef : null;
            if (!NetworkServer.active || !characterBody || !def) return;
            Vector3 aim = inputBank ? inputBank.aimDirection : transform.forward;
            CharacterBody best = null;
            float bestDistance = def.range;
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == characterBody || !other.healthComponent || !other.healthComponent.alive) continue;
                if (other.teamComponent && teamComponent && other.teamComponent.teamIndex == teamComponent.teamIndex) continue;
                Vector3 offset = other.corePosition - characterBody.corePosition;
                float distance = offset.magnitude;
                if (distance > bestDistance || distance > 0.01f && Vector3.Dot(offset / distance, aim) < 0.5f) continue;
                best = other;
                bestDistance = distance;
            }
            if (best)
                best.healthComponent.TakeDamage(new DamageInfo
                {
                    damage = damageStat * def.damageCoefficient, attacker = gameObject, inflictor = gameObject,
                    position = best.corePosition, procCoefficient = 1f, crit = UnityEngine.Random.value * 100f < characterBody.crit
                });
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }
}

namespace EntityStates.Seeker
{
    // Seeker's utility: a barrier worth part of full health.
    public partial class Reprieve : BaseState
    {
        public static float barrierFraction = 0.25f;
        public static float baseDuration = 0.5f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (NetworkServer.active && healthComponent)
                healthComponent.AddBarrier(healthComponent.fullHealth * barrierFraction);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= baseDuration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}

namespace EntityStates.Toolbot
{
    // MUL-T's stances: each uses its own equipment slot.
    public abstract partial class ToolbotStanceBase : BaseState
    {
        protected abstract byte equipmentSlot { get; }

        public override void OnEnter()
        {
            base.OnEnter();
            if (NetworkServer.active && characterBody && characterBody.inventory && characterBody.inventory.activeEquipmentSlot != equipmentSlot)
                characterBody.inventory.SetActiveEquipmentSlot(equipmentSlot);
        }
    }

    public partial class ToolbotStanceA : ToolbotStanceBase
    {
        protected override byte equipmentSlot => 0;
    }

    public partial class ToolbotStanceB : ToolbotStanceBase
    {
        protected override byte equipmentSlot => 1;
    }

    // MUL-T's special: switches the Stance machine to the other stance (and so the other equipment slot).
    public partial class ToolbotStanceSwap : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var stance = EntityStateMachine.FindByCustomName(gameObject, "Stance");
            if (stance) stance.SetNextState(stance.state is ToolbotStanceA ? new ToolbotStanceB() : new ToolbotStanceA());
            outer.SetNextStateToMain();
        }
    }
}

namespace EntityStates.InfiniteTowerSafeWard
{
    public partial class BaseSafeWardState : BaseState
    {
        public string animationLayerName = "Base";
        public string animationStateName;
    }

    public partial class Active : BaseSafeWardState
    {
        public Active() { animationStateName = "Idle"; }
    }

    public partial class Unburrow : BaseSafeWardState
    {
        public Unburrow() { animationStateName = "Unburrow"; }
    }

    public partial class Travelling : BaseSafeWardState
    {
        public Travelling() { animationStateName = "Travelling"; }
    }

    public partial class Burrow : BaseSafeWardState
    {
        public Burrow() { animationStateName = "Burrow"; }
    }
}
