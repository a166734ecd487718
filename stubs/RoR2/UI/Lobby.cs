// Stand-in for the game's lobby screen parts: CharacterSelectController (lobby UI root), RuleBookViewer and RuleCategoryController.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    // The lobby's screen: an overlay canvas holding the rule book viewer.
    public partial class CharacterSelectController : MonoBehaviour
    {
        void Awake()
        {
            HUD.MakeCanvas(gameObject);
            HUD.Child("RuleBookViewer", transform, typeof(VerticalLayoutGroup), typeof(RuleBookViewer));
        }
    }

    // One category controller per rule category of the lobby's rule book; all are refreshed when the book changes.
    public partial class RuleBookViewer : MonoBehaviour
    {
        readonly List<RuleCategoryController> categories = new List<RuleCategoryController>();
        readonly RuleBook shown = new RuleBook();

        void Update()
        {
            var lobby = PreGameController.instance;
            if (!lobby || (categories.Count > 0 && shown.Equals(lobby.readOnlyRuleBook)))
                return;
            shown.Copy(lobby.readOnlyRuleBook);
            for (int i = categories.Count; i < RuleCatalog.categoryCount; i++)
                categories.Add(HUD.Child("RuleCategory", transform, typeof(RuleCategoryController)).GetComponent<RuleCategoryController>());
            for (int i = 0; i < categories.Count; i++)
                if (categories[i])
                    categories[i].SetData(RuleCatalog.GetCategoryDef(i), shown);
        }
    }

    // A rule category's section in the lobby: its header and each rule's current choice, shown unless the category hides itself.
    public partial class RuleCategoryController : MonoBehaviour
    {
        RuleCategoryDef currentCategory;
        TMP_Text choicesLabel;
        public bool shouldHide;
        public LanguageTextMeshController categoryHeaderLanguageController;

        void Awake()
        {
            var header = HUD.Child("Header", transform, typeof(HGTextMeshProUGUI), typeof(LanguageTextMeshController));
            header.GetComponent<TMP_Text>().font = HGTextMeshProUGUI.defaultLanguageFont;
            categoryHeaderLanguageController = header.GetComponent<LanguageTextMeshController>();
            choicesLabel = HUD.Child("Choices", transform, typeof(HGTextMeshProUGUI)).GetComponent<TMP_Text>();
            choicesLabel.font = HGTextMeshProUGUI.defaultLanguageFont;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetData(RuleCategoryDef categoryDef, RuleBook ruleBook)
        {
            currentCategory = categoryDef;
            shouldHide = categoryDef == null || categoryDef.isHidden;
            name = categoryDef != null ? categoryDef.displayToken : "RuleCategory";
            if (categoryHeaderLanguageController)
                categoryHeaderLanguageController.token = categoryDef != null ? categoryDef.displayToken : "";
            if (choicesLabel && categoryDef != null && ruleBook != null)
                choicesLabel.text = string.Join("\n", categoryDef.children.Select(rule =>
                    Language.GetString(rule.displayToken) + ": " + Language.GetString(ruleBook.GetRuleChoice(rule)?.tokenName ?? "")));
            gameObject.SetActive(!shouldHide);
        }
    }
}
