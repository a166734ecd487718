// Stand-in for the game's (RoR2) skills: skill slots, locator and generic skill, and (RoR2.Skills) skill definitions with Captain's orbital skills.
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum SkillSlot
    {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special
    }

    public partial class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;

        public GenericSkill[] allSkills => GetComponents<GenericSkill>();

        private void Awake()
        {
            foreach (GenericSkill skill in allSkills)
                switch (skill.slot)
                {
                    case SkillSlot.Primary: primary = skill; break;
                    case SkillSlot.Secondary: secondary = skill; break;
                    case SkillSlot.Utility: utility = skill; break;
                    case SkillSlot.Special: special = skill; break;
                }
        }

        public GenericSkill GetSkill(SkillSlot skillSlot)
        {
            switch (skillSlot)
            {
                case SkillSlot.Primary: return primary;
                case SkillSlot.Secondary: return secondary;
                case SkillSlot.Utility: return utility;
                case SkillSlot.Special: return special;
                default: return null;
            }
        }
    }

    // One skill of a body: stock, recharge, and entering the skill's state on its state machine.
    public partial class GenericSkill : MonoBehaviour
    {
        public string skillName;
        public SkillSlot slot = SkillSlot.None;
        public SkillDef skillDef;
        public int stock;
        public float rechargeStopwatch;
        private bool filled;

        public int maxStock => skillDef ? skillDef.baseMaxStock : 1;
        public float cooldownRemaining => stock >= maxStock || !skillDef ? 0f : Mathf.Max(0f, skillDef.baseRechargeInterval - rechargeStopwatch);

        private void Start()
        {
            if (!filled) stock = maxStock;
            filled = true;
        }

        private void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            // Recharge always waits the full base interval in this stub, while in the game the
            // body's cooldown reductions shorten it.
            if (rechargeStopwatch < skillDef.baseRechargeInterval) return;
            rechargeStopwatch = 0f;
            stock++;
        }

        public bool IsReady() { return skillDef && skillDef.IsReady(this); }

        public bool ExecuteIfReady()
        {
            if (!IsReady()) return false;
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
            EntityState state = EntityStateCatalog.InstantiateState(ref skillDef.activationState);
            if (!machine || state == null) return false;
            if (state is SkillAttack attack) attack.activatorSkillSlot = this;
            if (!machine.SetInterruptState(state, skillDef.interruptPriority)) return false;
            stock--;
            return true;
        }
    }
}

namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject
    {
        public string skillName;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public float damageCoefficient = 1f;
        public float range = 40f;

        public virtual bool IsReady(GenericSkill skillSlot)
        {
            return skillSlot && skillSlot.stock > 0;
        }
    }

    // Orbital skills call the orbital strike down; they are available only on stages open to the sky.
    public partial class CaptainOrbitalSkillDef : SkillDef
    {
        public bool isAvailable => !SceneInfo.instance || !SceneInfo.instance.sceneDef || !SceneInfo.instance.sceneDef.blockOrbitalSkills;

        public override bool IsReady(GenericSkill skillSlot)
        {
            return isAvailable && base.IsReady(skillSlot);
        }
    }
}
