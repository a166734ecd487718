using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace ArenaPvP {
    // The native indicator must be resolved asynchronously; every consumer checks the handle's completed result.
    internal sealed class ArenaIndicatorAssets : MonoBehaviour {
        private static AsyncOperationHandle<GameObject> handle;
        private bool rebuilt;

        /// <summary>
        /// Null while loading, after failure, or after release.
        /// </summary>
        internal static GameObject PlayerIndicator => handle.IsValid() && handle.IsDone && handle.Status == AsyncOperationStatus.Succeeded
            ? handle.Result : null;
        internal static bool Failed => handle.IsValid() && handle.IsDone && handle.Status != AsyncOperationStatus.Succeeded;

        private void Awake() {
            handle = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/PlayerPositionIndicator.prefab");
        }

        // The teammate ring depends on a completed native asset, so loading rebuilds combatant indicators once.
        private void Update() {
            // Leaving Arena re-arms the rebuild for the next match.
            if (!Plugin.Active) { rebuilt = false; return; }
            if (rebuilt || !PlayerIndicator) return;
            rebuilt = true;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
                if (ArenaTeams.IsCombatantBody(body) && body.teamComponent) body.teamComponent.RebuildIndicator();
        }

        private void OnDestroy() {
            // Releases the handle so the native prefab is not held after teardown.
            if (handle.IsValid()) Addressables.Release(handle);
        }
    }
}
