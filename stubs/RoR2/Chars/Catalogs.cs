// Stand-in for the game's (RoR2) body and master catalogs, holding a small built-in set of body prefabs and their AI masters.
using System;
using System.Collections.Generic;
using EntityStates;
using EntityStates.Seeker;
using EntityStates.Toolbot;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1
    }

    public enum MasterIndex
    {
        None = -1
    }

    public static partial class BodyCatalog
    {
        private static List<GameObject> bodies;

        private static List<GameObject> Bodies
        {
            get
            {
                EnsureBuilt();
                return bodies;
            }
        }

        /// <summary>
        /// The catalog is built on the first lookup and dropped on EngineLoop reset, while the game
        /// fills its catalogs once at startup from loaded content, with far more bodies.
        /// </summary>
        internal static void EnsureBuilt()
        {
            if (bodies == null) Build();
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex)
        {
            int index = (int)bodyIndex;
            return index >= 0 && index < Bodies.Count ? Bodies[index] : null;
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            for (int i = 0; i < Bodies.Count; i++)
                if (Bodies[i].name == bodyName) return (BodyIndex)i;
            return BodyIndex.None;
        }

        public static GameObject FindBodyPrefab(string bodyName) { return GetBodyPrefab(FindBodyIndex(bodyName)); }

        // A prefab: a game object kept as an asset, so it gets no messages and is copied by Instantiate.
        internal static GameObject MakePrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.isAssetRoot = true;
            return prefab;
        }

        private static void Build()
        {
            bodies = new List<GameObject>();
            EngineLoop.onReset -= Clear;
            EngineLoop.onReset += Clear;
            // Nearly every skill here shares this one generic state, while each skill in the game
            // has its own entity state.
            var attack = new SerializableEntityStateType(typeof(SkillAttack));
            Body("CommandoBody", "COMMANDO_BODY_NAME", 110f, 12f, Skill("FirePistol", attack, 0.2f, 1f, 60f), Skill("FMJ", attack, 3f, 3f, 60f),
                Skill("Roll", attack, 4f, 1f, 10f), Skill("Barrage", attack, 9f, 6f, 60f));
            Body("HuntressBody", "HUNTRESS_BODY_NAME", 90f, 12f, Skill("Strafe", attack, 0.2f, 1.5f, 60f), Skill("Glaive", attack, 7f, 2.5f, 40f),
                Skill("Blink", attack, 7f, 1f, 10f), Skill("ArrowRain", attack, 12f, 4f, 60f));
            Body("EngiBody", "ENGI_BODY_NAME", 130f, 14f, Skill("FireGrenade", attack, 0.5f, 1.5f, 50f), Skill("PlaceMine", attack, 8f, 3f, 30f),
                Skill("PlaceBubbleShield", attack, 20f, 0f, 0f), Skill("PlaceTurret", attack, 30f, 2f, 40f));
            Body("MageBody", "MAGE_BODY_NAME", 110f, 12f, Skill("FireBolt", attack, 0.5f, 2.2f, 60f), Skill("NovaBomb", attack, 5f, 4f, 40f),
                Skill("IceWall", attack, 12f, 1f, 20f), Skill("Flamethrower", attack, 10f, 8f, 20f));
            GameObject toolbot = Body("ToolbotBody", "TOOLBOT_BODY_NAME", 200f, 12f, Skill("FireNailgun", attack, 0.2f, 0.7f, 40f),
                Skill("FireSpear", attack, 2f, 6f, 60f), Skill("ToolbotDash", attack, 6f, 2.5f, 10f), Skill("Swap", new SerializableEntityStateType(typeof(ToolbotStanceSwap)), 0.5f, 0f, 0f));
            var stance = toolbot.AddComponent<EntityStateMachine>();
            stance.customName = "Stance";
            stance.initialStateType = stance.mainStateType = new SerializableEntityStateType(typeof(ToolbotStanceA));
            Body("CaptainBody", "CAPTAIN_BODY_NAME", 110f, 12f, Skill("Shotgun", attack, 0.5f, 4f, 30f), Skill("Tazer", attack, 6f, 1f, 40f),
                Skill<CaptainOrbitalSkillDef>("OrbitalProbe", attack, 11f, 7f, 80f), Skill<CaptainOrbitalSkillDef>("SupplyDrop", attack, 30f, 3f, 80f));
            Body("SeekerBody", "SEEKER_BODY_NAME", 105f, 12f, Skill("SpiritPunch", attack, 0.3f, 2.5f, 20f), Skill("UnseenHand", attack, 6f, 4f, 50f),
                Skill("Reprieve", new SerializableEntityStateType(typeof(Reprieve)), 8f, 0f, 0f), Skill("Meditate", attack, 10f, 5f, 30f));
            GameObject lemurian = Body("LemurianBody", "LEMURIAN_BODY_NAME", 80f, 11f, Skill("Bite", attack, 1f, 2f, 5f), Skill("FireFireball", attack, 3f, 1f, 40f));
            MasterCatalog.Build(bodies, lemurian);
        }

        private static void Clear()
        {
            bodies = null;
            MasterCatalog.Clear();
        }

        private static SkillDef Skill(string name, SerializableEntityStateType state, float recharge, float coefficient, float range)
        {
            return Skill<SkillDef>(name, state, recharge, coefficient, range);
        }

        private static SkillDef Skill<T>(string name, SerializableEntityStateType state, float recharge, float coefficient, float range) where T : SkillDef
        {
            T def = ScriptableObject.CreateInstance<T>();
            def.name = def.skillName = name;
            def.activationState = state;
            def.baseRechargeInterval = recharge;
            def.damageCoefficient = coefficient;
            def.range = range;
            return def;
        }

        /// <summary>
        /// Bodies get only the components listed below, none of the model locator or hurt box parts
        /// that the game's prefabs carry.
        /// </summary>
        private static GameObject Body(string name, string token, float health, float damage, params SkillDef[] skills)
        {
            GameObject prefab = MakePrefab(name);
            prefab.AddComponent<NetworkIdentity>();
            var body = prefab.AddComponent<CharacterBody>();
            body.bodyIndex = (BodyIndex)bodies.Count;
            body.baseNameToken = token;
            body.baseMaxHealth = health;
            body.levelMaxHealth = health * 0.3f;
            body.baseDamage = damage;
            body.levelDamage = damage * 0.2f;
            prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<TeamComponent>();
            prefab.AddComponent<CharacterMotor>();
            prefab.AddComponent<InputBankTest>();
            prefab.AddComponent<EquipmentSlot>();
            prefab.AddComponent<CharacterModel>();
            var main = prefab.AddComponent<EntityStateMachine>();
            main.customName = "Body";
            main.initialStateType = main.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weapon = prefab.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon";
            weapon.initialStateType = weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
            for (int i = 0; i < skills.Length; i++)
            {
                var skill = prefab.AddComponent<GenericSkill>();
                skill.skillName = skills[i].skillName;
                skill.slot = (SkillSlot)i;
                skill.skillDef = skills[i];
            }
            prefab.AddComponent<SkillLocator>();
            bodies.Add(prefab);
            return prefab;
        }
    }

    public static partial class MasterCatalog
    {
        private static List<GameObject> masters;

        private static List<GameObject> Masters
        {
            get
            {
                BodyCatalog.EnsureBuilt();
                return masters;
            }
        }

        public static GameObject GetMasterPrefab(MasterIndex masterIndex)
        {
            int index = (int)masterIndex;
            return index >= 0 && index < Masters.Count ? Masters[index] : null;
        }

        public static MasterIndex FindMasterIndex(string masterName)
        {
            for (int i = 0; i < Masters.Count; i++)
                if (Masters[i].name == masterName) return (MasterIndex)i;
            return MasterIndex.None;
        }

        public static GameObject FindMasterPrefab(string masterName) { return GetMasterPrefab(FindMasterIndex(masterName)); }

        // The first AI master whose body prefab is the given body.
        public static MasterIndex FindAiMasterIndexForBody(BodyIndex bodyIndex)
        {
            for (int i = 0; i < Masters.Count; i++)
            {
                CharacterMaster master = Masters[i].GetComponent<CharacterMaster>();
                CharacterBody body = master.bodyPrefab ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
                if (Masters[i].GetComponent<BaseAI>() && body && body.bodyIndex == bodyIndex) return (MasterIndex)i;
            }
            return MasterIndex.None;
        }

        internal static void Clear() { masters = null; }

        // "PlayerMaster" for players, then "<Name>MonsterMaster" for each survivor body and "LemurianMaster".
        internal static void Build(List<GameObject> bodies, GameObject monsterBody)
        {
            masters = new List<GameObject>();
            // The player master is tied to the first body, CommandoBody, while in the game the
            // body is set for each player at spawn.
            GameObject player = Master("PlayerMaster", bodies[0], TeamIndex.Player);
            player.AddComponent<PlayerCharacterMasterController>();
            player.GetComponent<CharacterMaster>().destroyOnBodyDeath = false;
            foreach (GameObject body in bodies)
            {
                string name = body == monsterBody ? "LemurianMaster" : body.name.Replace("Body", "") + "MonsterMaster";
                GameObject master = Master(name, body, TeamIndex.Monster);
                master.AddComponent<BaseAI>();
                // Every AI master here gets the same three drivers, while each master in the game
                // carries its own driver list.
                AISkillDriver secondary = master.AddComponent<AISkillDriver>();
                secondary.customName = "Secondary";
                secondary.skillSlot = SkillSlot.Secondary;
                secondary.maxDistance = 30f;
                AISkillDriver primary = master.AddComponent<AISkillDriver>();
                primary.customName = "Primary";
                primary.maxDistance = 60f;
                AISkillDriver chase = master.AddComponent<AISkillDriver>();
                chase.customName = "Chase";
                chase.skillSlot = SkillSlot.None;
                chase.requireSkillReady = false;
            }
        }

        private static GameObject Master(string name, GameObject bodyPrefab, TeamIndex team)
        {
            GameObject prefab = BodyCatalog.MakePrefab(name);
            prefab.AddComponent<NetworkIdentity>();
            prefab.AddComponent<Inventory>();
            prefab.AddComponent<MinionOwnership>();
            var master = prefab.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = team;
            masters.Add(prefab);
            return prefab;
        }
    }
}
