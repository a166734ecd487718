using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;

namespace ArenaPvP
{
	internal static class ArenaStages
	{
		/// <summary>
		/// Null scenes fail through Unity's object truth test, as do offline scenes and scenes that
		/// suppress player entry; only stages and intermissions count as playable.
		/// </summary>
		internal static bool Playable(SceneDef scene) =>
			scene &&
			!scene.isOfflineScene &&
			!scene.suppressPlayerEntry &&
			(scene.sceneType == SceneType.Stage || scene.sceneType == SceneType.Intermission);

		internal static SceneDef[] All()
		{
			var scenes = new List<SceneDef>();
			for (var i = 0; i < SceneCatalog.sceneDefCount; i++)
			{
				var scene = SceneCatalog.GetSceneDef((SceneIndex)i);
				if (Playable(scene)) scenes.Add(scene);
			}
			// Sorting by cachedName after the localized name keeps the order stable when two
			// stages show the same display name.
			return scenes.OrderBy(s => Language.GetString(s.nameToken)).ThenBy(s => s.cachedName).ToArray();
		}

		/// <summary>
		/// The input is trimmed and compared without case against the cached, base and localized
		/// names, so any of the three identifies the stage; name must be non-null.
		/// </summary>
		internal static bool Matches(SceneDef scene, string name) =>
			string.Equals(name.Trim(), scene.cachedName, StringComparison.OrdinalIgnoreCase) ||
			string.Equals(name.Trim(), scene.baseSceneName, StringComparison.OrdinalIgnoreCase) ||
			string.Equals(name.Trim(), Language.GetString(scene.nameToken), StringComparison.OrdinalIgnoreCase);
	}
}
