// Stand-in for the game's (RoR2) Util helpers that the plug-in calls.
using UnityEngine;

namespace RoR2
{
    public static partial class Util
    {
        public static string EscapeRichTextForTextMeshPro(string text) =>
            "<noparse>" + (text ?? "").Replace("</noparse>", "") + "</noparse>";

        public static string GenerateColoredString(string text, Color32 color) =>
            "<color=#" + color.r.ToString("X2") + color.g.ToString("X2") + color.b.ToString("X2") + ">" + text + "</color>";
    }
}
