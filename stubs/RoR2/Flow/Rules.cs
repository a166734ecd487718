// Stand-in for the game's (RoR2) lobby rules: categories, rules, choices and the rule book.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public partial class RuleCategoryDef
    {
        /// <summary>
        /// Builds the rule catalog on first use: a difficulty rule with one choice per difficulty,
        /// an On/Off rule per expansion, an Off/On rule per artifact, and a starting-money rule.
        /// Rules and choices are numbered globally in the order they are added, and a rule book
        /// keeps one chosen local index per rule.
        /// </summary>
        public int position;
        public string displayToken;
        public Color color;
        public bool isHidden;
        public readonly List<RuleDef> children = new List<RuleDef>();
    }

    public partial class RuleDef
    {
        public readonly string globalName, displayToken;
        public int globalIndex;
        public RuleCategoryDef category;
        public readonly List<RuleChoiceDef> choices = new List<RuleChoiceDef>();
        public int defaultChoiceIndex;

        public RuleDef(string globalName, string displayToken)
        {
            this.globalName = globalName;
            this.displayToken = displayToken;
        }

        public RuleChoiceDef AddChoice(string localName, string tokenName, object extraData = null)
        {
            var choice = new RuleChoiceDef
            {
                ruleDef = this, localName = localName, globalName = globalName + "." + localName,
                localIndex = choices.Count, tokenName = tokenName, extraData = extraData
            };
            choices.Add(choice);
            return choice;
        }
    }

    public partial class RuleChoiceDef
    {
        public RuleDef ruleDef;
        public string localName, globalName, tokenName;
        public int localIndex, globalIndex;
        public DifficultyIndex difficultyIndex = DifficultyIndex.Invalid;
        public object extraData;
    }

    public static partial class RuleCatalog
    {
        private static List<RuleCategoryDef> categories;
        private static List<RuleDef> rules;
        private static readonly List<RuleChoiceDef> choices = new List<RuleChoiceDef>();
        private static RuleDef difficultyRule;

        private static void Init()
        {
            if (rules != null) return;
            categories = new List<RuleCategoryDef>();
            rules = new List<RuleDef>();
            difficultyRule = Add(Category("RULE_HEADER_DIFFICULTY", new Color(0.3f, 0.4f, 0.9f)), new RuleDef("Difficulty", "RULE_HEADER_DIFFICULTY"));
            for (int i = 0; i < DifficultyCatalog.difficultyCount; i++) AddDifficultyChoice((DifficultyIndex)i);
            difficultyRule.defaultChoiceIndex = (int)DifficultyIndex.Normal;
            var expansions = Category("RULE_HEADER_EXPANSIONS", new Color(0.8f, 0.5f, 0.9f));
            foreach (var expansion in ExpansionCatalog.expansionDefs)
            {
                var rule = Add(expansions, new RuleDef("Expansions." + expansion.name, expansion.nameToken));
                expansion.enabledChoice = rule.AddChoice("On", "RULE_ON", expansion);
                rule.AddChoice("Off", "RULE_OFF", expansion);
            }
            var artifacts = Category("RULE_HEADER_ARTIFACTS", new Color(0.6f, 0.3f, 0.7f));
            foreach (var artifact in ArtifactCatalog.artifactDefs)
            {
                var rule = Add(artifacts, new RuleDef("Artifacts." + artifact.cachedName, artifact.nameToken));
                rule.AddChoice("Off", "RULE_OFF", artifact);
                rule.AddChoice("On", "RULE_ON", artifact);
            }
            // Only these four kinds of rule are built, unlike the game, whose catalog also has a
            // rule for each item and equipment.
            var karma = Add(Category("RULE_HEADER_KARMA", new Color(0.5f, 0.5f, 0.5f)), new RuleDef("Misc.StartingMoney", "RULE_MISC_STARTING_MONEY"));
            karma.AddChoice("15", "RULE_STARTINGMONEY_15", 15u);
            karma.AddChoice("50", "RULE_STARTINGMONEY_50", 50u);
            Reindex();
            EngineLoop.onReset -= Clear;
            EngineLoop.onReset += Clear;
        }

        private static void Clear() => rules = null;

        private static RuleCategoryDef Category(string token, Color color)
        {
            var category = new RuleCategoryDef { position = categories.Count, displayToken = token, color = color };
            categories.Add(category);
            return category;
        }

        private static RuleDef Add(RuleCategoryDef category, RuleDef rule)
        {
            rule.category = category;
            rule.globalIndex = rules.Count;
            category.children.Add(rule);
            rules.Add(rule);
            return rule;
        }

        private static void Reindex()
        {
            choices.Clear();
            foreach (var choice in rules.SelectMany(r => r.choices))
            {
                choice.globalIndex = choices.Count;
                choices.Add(choice);
            }
        }

        // Gives a difficulty its choice in the lobby's difficulty rule.
        internal static void AddDifficultyChoice(DifficultyIndex index)
        {
            if (rules == null) return;
            var def = DifficultyCatalog.GetDifficultyDef(index);
            var choice = difficultyRule.AddChoice(index.ToString(), def.nameToken);
            choice.difficultyIndex = index;
            Reindex();
        }

        public static int ruleCount { get { Init(); return rules.Count; } }
        public static int categoryCount { get { Init(); return categories.Count; } }
        public static IReadOnlyList<RuleDef> allRuleDefs { get { Init(); return rules; } }
        public static RuleCategoryDef GetCategoryDef(int index) { Init(); return index >= 0 && index < categories.Count ? categories[index] : null; }
        public static RuleDef FindRuleDef(string name) { Init(); return rules.FirstOrDefault(r => r.globalName == name); }
        public static RuleChoiceDef FindChoiceDef(string name) { Init(); return choices.FirstOrDefault(c => c.globalName == name); }
        public static RuleDef difficultyRuleDef { get { Init(); return difficultyRule; } }
    }

    // One choice per rule, kept as the choice's local index.
    public partial class RuleBook
    {
        private int[] values = new int[0];

        public RuleBook() { SetToDefaults(); }

        public void SetToDefaults()
        {
            values = RuleCatalog.allRuleDefs.Select(r => r.defaultChoiceIndex).ToArray();
        }

        public void Copy(RuleBook source)
        {
            values = (int[])source.values.Clone();
        }

        public void ApplyChoice(RuleChoiceDef choice)
        {
            if (choice == null) return;
            if (values.Length < RuleCatalog.ruleCount) Array.Resize(ref values, RuleCatalog.ruleCount);
            values[choice.ruleDef.globalIndex] = choice.localIndex;
        }

        public RuleChoiceDef GetRuleChoice(RuleDef rule)
        {
            int index = rule.globalIndex < values.Length ? values[rule.globalIndex] : rule.defaultChoiceIndex;
            return index < rule.choices.Count ? rule.choices[index] : null;
        }

        public bool IsChoiceActive(RuleChoiceDef choice) => choice != null && GetRuleChoice(choice.ruleDef) == choice;

        public DifficultyIndex FindDifficulty() => GetRuleChoice(RuleCatalog.difficultyRuleDef)?.difficultyIndex ?? DifficultyIndex.Invalid;

        public override bool Equals(object other) => other is RuleBook book && values.SequenceEqual(book.values);

        public override int GetHashCode() => values.Aggregate(17, (hash, value) => hash * 31 + value);
    }
}
