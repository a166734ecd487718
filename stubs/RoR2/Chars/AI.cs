// Stand-in for the game's (RoR2.CharacterAI) monster AI: target choice and skill drivers steering the body's inputs.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.CharacterAI
{
    public partial class AISkillDriver : MonoBehaviour
    {
        public string customName;
        public SkillSlot skillSlot = SkillSlot.Primary;
        public bool requireSkillReady = true;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public bool moveTowardTarget = true;
    }

    // Each tick the AI keeps its enemy (or, with no goal set, picks the nearest living one), walks toward it and uses
    // the first skill driver in range; with no enemy it walks to the goal position.
    public partial class BaseAI : MonoBehaviour
    {
        public partial class Target
        {
            private GameObject target;
            public readonly BaseAI owner;

            public Target(BaseAI owner) { this.owner = owner; }

            public GameObject gameObject
            {
                get { return target ? target : null; }
                set { target = value; }
            }

            public CharacterBody characterBody => gameObject ? gameObject.GetComponent<CharacterBody>() : null;
            public HealthComponent healthComponent => characterBody ? characterBody.healthComponent : null;
            public bool hasValidTarget => healthComponent && healthComponent.alive;
        }

        public float fullVision = 200f;
        public AISkillDriver[] skillDrivers;
        public Target currentEnemy;
        public Target customTarget;
        public AISkillDriver selectedSkilldriver;
        private Vector3? goalPosition;

        public Vector3? goal => goalPosition; // host control: where the AI walks while it has no enemy
        public CharacterMaster master { get; private set; }
        public CharacterBody body => master ? master.GetBody() : null;
        public InputBankTest bodyInputBank => body ? body.inputBank : null;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
            skillDrivers = GetComponents<AISkillDriver>();
            currentEnemy = new Target(this);
            customTarget = new Target(this);
        }

        public void SetGoalPosition(Vector3 newGoalPosition)
        {
            goalPosition = newGoalPosition;
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            CharacterBody self = body;
            InputBankTest bank = bodyInputBank;
            if (!self || !bank) return;
            // The search runs on every tick with no line-of-sight test, unlike the game's AI,
            // which refreshes its target on a timer.
            if (!currentEnemy.hasValidTarget && !goalPosition.HasValue) currentEnemy.gameObject = FindEnemy(self);
            Target target = customTarget.hasValidTarget ? customTarget : currentEnemy;
            selectedSkilldriver = null;
            bool fire = false;
            if (target.hasValidTarget)
            {
                Vector3 offset = target.characterBody.corePosition - self.corePosition;
                float distance = offset.magnitude;
                bank.aimDirection = offset;
                foreach (AISkillDriver driver in skillDrivers)
                {
                    GenericSkill skill = self.skillLocator ? self.skillLocator.GetSkill(driver.skillSlot) : null;
                    // Only range and skill readiness gate a driver in this stub, while the game's
                    // drivers test many more conditions, such as health fraction and sight of the
                    // target.
                    if (distance < driver.minDistance || distance > driver.maxDistance) continue;
                    if (driver.requireSkillReady && (!skill || !skill.IsReady())) continue;
                    selectedSkilldriver = driver;
                    break;
                }
                Vector3 flat = new Vector3(offset.x, 0f, offset.z);
                bool approach = selectedSkilldriver ? selectedSkilldriver.moveTowardTarget : true;
                // Movement is a straight line on the ground plane, whereas the game's AI follows
                // its navigation node graph around obstacles.
                bank.moveVector = approach && flat.sqrMagnitude > 1f ? flat.normalized : Vector3.zero;
                fire = selectedSkilldriver;
            }
            else if (goalPosition.HasValue)
            {
                Vector3 offset = goalPosition.Value - self.footPosition;
                offset.y = 0f;
                if (offset.sqrMagnitude <= 4f) goalPosition = null;
                bank.moveVector = offset.sqrMagnitude > 4f ? offset.normalized : Vector3.zero;
            }
            else bank.moveVector = Vector3.zero;
            SkillSlot slot = selectedSkilldriver ? selectedSkilldriver.skillSlot : SkillSlot.None;
            bank.skill1.PushState(fire && slot == SkillSlot.Primary);
            bank.skill2.PushState(fire && slot == SkillSlot.Secondary);
            bank.skill3.PushState(fire && slot == SkillSlot.Utility);
            bank.skill4.PushState(fire && slot == SkillSlot.Special);
        }

        private GameObject FindEnemy(CharacterBody self)
        {
            CharacterBody best = null;
            float bestDistance = fullVision;
            TeamIndex team = self.teamComponent ? self.teamComponent.teamIndex : TeamIndex.None;
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == self || !other.healthComponent || !other.healthComponent.alive) continue;
                if (other.teamComponent && other.teamComponent.teamIndex == team) continue;
                float distance = (other.corePosition - self.corePosition).magnitude;
                if (distance >= bestDistance) continue;
                best = other;
                bestDistance = distance;
            }
            return best ? best.gameObject : null;
        }
    }
}
