/*
 * Draws a king-of-the-hill HUD bar and a world marker for one client from the latest match
 * snapshot. Show stores the snapshot, builds the screen bar once and starts three Addressables
 * loads. LateUpdate then updates the bars and status every frame. Once the hill is ready and the
 * shader has loaded, it also builds the world focus, attaches the model and marker as their loads
 * finish, moves the focus along its relocation arc and redraws the ground ring. Clear destroys
 * what was built and releases the handles, so the next Show starts the loads again.
 */
using System;
using EntityStates;
using EntityStates.InfiniteTowerSafeWard;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace ArenaPvP
{
    sealed class ArenaHillDisplay : MonoBehaviour
    {
        GameObject canvasRoot, focusRoot, model, staging, marker;
        Image homeFill, awayFill;
        TMP_Text homeLabel, awayLabel, status;
        TextMeshPro focusLabel;
        LineRenderer ring;
        Animator focusAnimator;
        Material ringMaterial;
        /// <summary>
        /// -1 matches no phase, so the first Animate call after a reset always applies its phase.
        /// </summary>
        int animationPhase = -1;
        /// <summary>
        /// Indexed by the phase numbers LateUpdate passes to Animate (0 to 3), filled by
        /// LoadAnimationNames; a null entry means that phase plays nothing.
        /// </summary>
        readonly string[] animationLayers = new string[4];
        readonly string[] animationNames = new string[4];
        AsyncOperationHandle<GameObject> focusAsset;
        AsyncOperationHandle<GameObject> markerAsset;
		AsyncOperationHandle<Shader> ringShader;
		bool shaderWarned;
        bool requested, modelAttempted;
        HillView hill;
        MatchView view;
        NetworkUser user;
        /// <summary>
        /// Unscaled time when the current snapshot arrived, used to count MoveRemaining down
        /// locally between snapshots.
        /// </summary>
        float receivedAt;
        /// <summary>
        /// Far-away sentinel that no real hill position matches, so the ring is drawn the first
        /// time it becomes visible.
        /// </summary>
        Vector3 drawnLocation = new Vector3(float.MaxValue, 0, 0);

		internal void Show(MatchView next, NetworkUser owner)
		{
            // Any non-KOTH or hill-less snapshot tears everything down, including the asset
            // handles.
            if (!Plugin.Active || next == null || next.Mode != (int)ArenaMode.KOTH || next.Hill == null) { Clear(); return; }
            user = owner;
            // Hill data and its timestamp are only refreshed for a different snapshot object;
            // passing the same object again keeps the running countdown.
            if (view != next) { hill = next.Hill; receivedAt = Time.unscaledTime; }
            view = next;
			if (!canvasRoot) CreateBar();
			// Loads start once per Clear cycle; LateUpdate polls their handles instead of waiting
			// here.
			if (!requested)
			{
				requested = true;
				focusAsset = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/GameModes/InfiniteTowerRun/ITAssets/InfiniteTowerSafeWard.prefab");
				markerAsset = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/PoiPositionIndicator.prefab");
				ringShader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGVertexOnly.shader");
			}
        }

        internal void Clear()
        {
            if (canvasRoot) Destroy(canvasRoot);
			if (focusRoot) Destroy(focusRoot);
			if (staging) Destroy(staging);
			if (ringMaterial) Destroy(ringMaterial);
			// Model and marker are children of focusRoot and are destroyed with it; nulling the
			// fields lets LateUpdate rebuild them.
			canvasRoot = focusRoot = model = staging = marker = null;
			ringMaterial = null;
            ring = null;
            focusLabel = null;
            view = null;
            hill = null;
            modelAttempted = false;
            // Resetting the sentinel forces a ring redraw after a rebuild.
            drawnLocation = new Vector3(float.MaxValue, 0, 0);
			focusAnimator = null;
			animationPhase = -1;
			// IsValid skips handles that were never loaded or were already released, so Clear can
			// run repeatedly, including from OnDestroy.
			if (ringShader.IsValid()) Addressables.Release(ringShader);
			shaderWarned = false;
			if (focusAsset.IsValid()) Addressables.Release(focusAsset);
            if (markerAsset.IsValid()) Addressables.Release(markerAsset);
            requested = false;
        }

        void OnDestroy() { Clear(); }

		void CreateBar()
		{
            canvasRoot = new GameObject("Arena KOTH HUD", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
			var canvas = canvasRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			canvas.sortingOrder = 5;
			var scaler = canvasRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			// A 1920x1080 reference with a 0.5 match scales the bar halfway between width and
			// height changes.
			scaler.referenceResolution = new Vector2(1920, 1080);
			scaler.matchWidthOrHeight = 0.5f;
            var panel = new GameObject("KOTH match progress", typeof(RectTransform));
			panel.transform.SetParent(canvasRoot.transform, false);
			var panelRect = panel.GetComponent<RectTransform>();
			// The panel hangs from the top centre of the screen, 8 units down, 1050 by 83.
			panelRect.anchorMin = panelRect.anchorMax = new Vector2(.5f, 1);
			panelRect.pivot = new Vector2(.5f, 1);
            panelRect.anchoredPosition = new Vector2(0, -8);
            panelRect.sizeDelta = new Vector2(1050, 83);
            homeLabel = Label(panel.transform, "Home", 0, 0, .5f, 30, TextAlignmentOptions.MidlineLeft);
            awayLabel = Label(panel.transform, "Away", .5f, 0, 1, 30, TextAlignmentOptions.MidlineRight);
            var track = new GameObject("Progress track", typeof(RectTransform), typeof(Image));
			track.transform.SetParent(panel.transform, false);
			var trackRect = track.GetComponent<RectTransform>();
			trackRect.anchorMin = new Vector2(0, 1);
			trackRect.anchorMax = Vector2.one;
            // The track spans the panel width 33 to 59 units below its top, between the labels
            // above (0 to 30) and the status row below.
            trackRect.offsetMin = new Vector2(0, -59);
            trackRect.offsetMax = new Vector2(0, -33);
            track.GetComponent<Image>().color = new Color(.1f, .13f, .17f, .9f);
			track.GetComponent<Image>().raycastTarget = false;
			homeFill = FillImage(track.transform, "Home progress");
			awayFill = FillImage(track.transform, "Away progress");
            ArenaStyle.Border(track, new Color(.65f, .7f, .75f, .8f), 1);
            // Each fill covers at most half the track, so this centre line marks 100 percent for
            // either side; it overhangs the track by 4 units above and below.
            var midpoint = FillImage(track.transform, "100 percent midpoint");
			midpoint.color = new Color(.9f, .95f, 1);
			midpoint.rectTransform.anchorMin = new Vector2(.5f, 0);
			midpoint.rectTransform.anchorMax = new Vector2(.5f, 1);
            midpoint.rectTransform.offsetMin = new Vector2(-1, -4);
            midpoint.rectTransform.offsetMax = new Vector2(1, 4);
            // Status row occupies 61 to 81 units below the panel top.
            status = Label(panel.transform, "Focus status", 0, 61, 1, 20, TextAlignmentOptions.Center);
            status.fontSize = 14;
		}

		/// <summary>
		/// The image starts stretched over its parent; LateUpdate sets the real anchors each frame.
		/// </summary>
		static Image FillImage(Transform parent, string name)
		{
			var fill = new GameObject(name, typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(parent, false);
			var image = fill.GetComponent<Image>();
			image.raycastTarget = false;
			ArenaStyle.Fill(image.rectTransform, 0, 0, 0, 0);
            return image;
        }
        
        /// <summary>
        /// left and right are horizontal anchors as fractions of the parent width; top and height
        /// are measured downward from the parent's top edge. For example, top 61 and height 20 give
        /// offsetMin y -81 and offsetMax y -61.
        /// </summary>
        static TMP_Text Label(Transform parent, string name, float left, float top, float right, float height, TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(HGTextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
			rect.anchorMin = new Vector2(left, 1);
			rect.anchorMax = new Vector2(right, 1);
			rect.offsetMin = new Vector2(0, -top - height);
			rect.offsetMax = new Vector2(0, -top);
			var label = go.GetComponent<HGTextMeshProUGUI>();
			label.fontSize = 24;
			label.fontStyle = FontStyles.Bold | FontStyles.Italic;
			label.alignment = alignment;
			label.color = Color.white;
			label.raycastTarget = false;
			return label;
		}

        void LateUpdate()
        {
            if (view == null || hill == null || !canvasRoot) return;
			// When the local camera disallows the HUD, the canvas is hidden but values keep
			// updating so they are current when it reappears.
			bool visible = user && user.localUser != null && user.localUser.cameraRigController && user.localUser.cameraRigController.isHudAllowed;
            canvasRoot.SetActive(visible);
            // Any OwnSide other than 1 is shown as red (side 0).
            int side = view.OwnSide == 1 ? 1 : 0;
            float home = side == 0 ? hill.RedProgress : hill.BlueProgress;
            float away = side == 0 ? hill.BlueProgress : hill.RedProgress;
            homeFill.color = ArenaTeams.SideColor(side);
			awayFill.color = ArenaTeams.SideColor(1 - side);
            // The away fill grows leftward from the right edge. Away 0.6 gives anchorMin x 0.7,
            // covering 0.7 to 1, which is 30 percent of the track. The home fill grows rightward
            // from the left edge.
            awayFill.rectTransform.anchorMin = new Vector2(1 - .5f * Mathf.Clamp01(away), 0);
            awayFill.rectTransform.anchorMax = Vector2.one;
            awayFill.rectTransform.offsetMin = homeFill.rectTransform.offsetMin = awayFill.rectTransform.offsetMax = homeFill.rectTransform.offsetMax = Vector2.zero;
            homeFill.rectTransform.anchorMin = Vector2.zero;
            homeFill.rectTransform.anchorMax = new Vector2(.5f * Mathf.Clamp01(home), 1);
			homeLabel.color = ArenaTeams.SideColor(side);
			awayLabel.color = ArenaTeams.SideColor(1 - side);
			homeLabel.text = "YOU · " + (side == 0 ? "RED" : "BLUE") + "   " + $"{(home * 100):0}%   " + (side == 0 ? hill.RedCaptures : hill.BlueCaptures) + "/" + hill.Target;
            awayLabel.text = (side == 0 ? hill.BlueCaptures : hill.RedCaptures) + "/" + hill.Target + "   " + $"{(away * 100):0}%   " + (side == 0 ? "BLUE" : "RED");
            // Local estimate of the relocation time left: the snapshot value minus the time since
            // it arrived, frozen once the match is finished and floored at 0. Snapshot 5 seconds
            // received 2 seconds ago gives 3.
            float moveRemaining = Mathf.Max(0, hill.MoveRemaining - (view.Finished ? 0 : Time.unscaledTime - receivedAt));
            // The first matching case wins: result, not ready, warmup, relocating, contested,
            // otherwise the goal.
            status.text = view.Finished ? view.Result : !hill.Ready ? "Locating a clear focus position…" : view.Warmup > 0 ? "Warmup · capture starts when the match begins" : moveRemaining > 0 ? "Void Focus relocating" : hill.Contested ? "CONTESTED · charging paused" : "Hold the Void Focus · " + hill.Target + " full charges to win";
            // World visuals wait for a ready hill; only the bar updates until then.
            if (!hill.Ready) return;
			if (!focusRoot)
			{
				// The focus is only built after the shader loads successfully. On failure it warns
				// once and no world visuals appear until Clear.
				if (!ringShader.IsDone) return;
				if (ringShader.Status != AsyncOperationStatus.Succeeded || !ringShader.Result)
				{
					if (!shaderWarned) { shaderWarned = true; Plugin.Warn("KOTH boundary shader could not load; world visual unavailable."); }
					return;
				}
				CreateFocus();
			}
			// The model is attempted only once per cycle, whether or not the load succeeded.
			if (!modelAttempted && focusAsset.IsDone)
			{
				modelAttempted = true;
				if (focusAsset.Status == AsyncOperationStatus.Succeeded)
				{
					var source = focusAsset.Result.GetComponentInChildren<Animator>(true);
					if (source)
					{
						// Instantiating under an inactive parent keeps the copy's components from
						// waking before scripts, colliders and rigidbodies are stripped, leaving
						// only visuals and the Animator.
						staging = new GameObject("Focus model staging");
						staging.SetActive(false);
						model = UnityEngine.Object.Instantiate(source.gameObject, staging.transform, false);
						foreach (var behaviour in model.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(behaviour);
						foreach (var collider in model.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
						foreach (var body in model.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
						model.transform.SetParent(focusRoot.transform, false);
						model.transform.localPosition = Vector3.zero;
                        model.SetActive(true);
                        Destroy(staging);
                        staging = null;
                        focusAnimator = model.GetComponent<Animator>();
                        if (focusAnimator)
                        {
                            focusAnimator.applyRootMotion = false;
                            LoadAnimationNames();
                        }
					}
					else Plugin.Warn("KOTH focus model has no Animator; showing the capture marker and ring.");
				}
				else Plugin.Warn("KOTH native focus artwork failed to load; showing the capture marker and ring.");
			}
			// The marker is retried every frame until its load succeeds; a failed load leaves the
			// focus without a marker.
			if (!marker && markerAsset.IsDone && markerAsset.Status == AsyncOperationStatus.Succeeded)
			{
				marker = UnityEngine.Object.Instantiate(markerAsset.Result, focusRoot.transform);
				var indicator = marker.GetComponent<PositionIndicator>();
				if (indicator) indicator.targetTransform = focusRoot.transform;
			}
			// Travel runs from 0 at the start of a move to 1 at the end. MoveDuration 10 with 3
			// seconds left gives 0.7. When the local countdown reaches 0 before the snapshot does,
			// travel is 1.
			float travel = (hill.MoveRemaining > 0 ? 1 - moveRemaining / Mathf.Max(0.01f, hill.MoveDuration) : 1);
            // Phase 0 is at rest, 1 the first 20 percent of travel, 2 the middle, 3 the last 20
            // percent; 0.7 plays phase 2.
            Animate(moveRemaining <= 0 ? 0 : travel < .2f ? 1 : travel < .8f ? 2 : 3);
			// Eased movement along the straight path, plus a sine hop that peaks 14 units high
			// halfway through a move.
			focusRoot.transform.position = Vector3.Lerp(hill.From, hill.To, Mathf.SmoothStep(0, 1, travel)) + Vector3.up * (hill.MoveRemaining > 0 ? Mathf.Sin(travel * Mathf.PI) * 14 : 0);
            // The ring shows only while the focus rests.
            ring.enabled = moveRemaining <= 0;
			// Raycasts run only when the hill target changes, not every frame.
			if (ring.enabled && drawnLocation != hill.To)
			{
				drawnLocation = hill.To;
				for (int index = 0; index < ring.positionCount; index++)
				{
					// Dividing by positionCount - 1 puts the first and last of the 129 points at
					// the same angle, closing the loop with 128 segments.
					float angle = index * Mathf.PI * 2 / (ring.positionCount - 1);
					Vector3 point = hill.To + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * hill.Radius;
					Vector3 start = point + Vector3.up * 8;
					float maxDistance = 18;
					// Each point drops onto world geometry from 8 units above, reaching at most 10
					// units below the hill height. On a miss it stays level, and it is lifted
					// slightly above the surface.
					if (Physics.Raycast(start, Vector3.down, out var hit, maxDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
						point = hit.point;
					ring.SetPosition(index, point + Vector3.up * 0.15f);
				}
			}
            // Contested shows yellow, otherwise the side with more charge, and purple on a tie.
            var color = hill.Contested ? Color.yellow : hill.RedCharge > hill.BlueCharge ? ArenaTeams.SideColor(0) : hill.BlueCharge > hill.RedCharge ? ArenaTeams.SideColor(1) : new Color(.7f, .4f, 1);
			ring.startColor = ring.endColor = color;
			focusLabel.text = "VOID FOCUS\n<color=#E63847>RED " + $"{hill.RedCharge * 100:0}%</color>   <color=#3891F2>BLUE " + $"{hill.BlueCharge * 100:0}%</color>" + (moveRemaining > 0 ? "\nRELOCATING" : hill.Contested ? "\nCONTESTED" : "");
			focusLabel.gameObject.SetActive(visible);
			// Copying the camera rotation keeps the world label facing the viewer.
			if (user && user.localUser != null && user.localUser.cameraRigController) focusLabel.transform.rotation = user.localUser.cameraRigController.transform.rotation;
        }

        /// <summary>
        /// Creates each safe-ward entity state only to read its animation layer and state names,
        /// stored in the phase order Animate uses. A state that fails to create leaves its entry
        /// null.
        /// </summary>
        void LoadAnimationNames()
        {
            var serializedState = new SerializableEntityStateType(typeof(Active));
			if (EntityStateCatalog.InstantiateState(ref serializedState) is Active active)
            {
                animationLayers[0] = active.animationLayerName;
                animationNames[0] = active.animationStateName;
            }

            serializedState = new SerializableEntityStateType(typeof(Unburrow));
			if (EntityStateCatalog.InstantiateState(ref serializedState) is Unburrow unburrow)
            {
                animationLayers[1] = unburrow.animationLayerName;
                animationNames[1] = unburrow.animationStateName;
            }

            serializedState = new SerializableEntityStateType(typeof(Travelling));
			if (EntityStateCatalog.InstantiateState(ref serializedState) is Travelling travelling)
            {
                animationLayers[2] = travelling.animationLayerName;
                animationNames[2] = travelling.animationStateName;
            }

            serializedState = new SerializableEntityStateType(typeof(Burrow));
			if (EntityStateCatalog.InstantiateState(ref serializedState) is Burrow burrow)
            {
                animationLayers[3] = burrow.animationLayerName;
                animationNames[3] = burrow.animationStateName;
            }
        }

        /// <summary>
        /// The phase is recorded before its names are checked, so a missing or unknown state is not
        /// retried every frame. The state hash uses the full "Layer.State" path and cross-fades
        /// over 0.12 seconds.
        /// </summary>
        void Animate(int phase)
        {
            if (!focusAnimator || phase == animationPhase) return;
            animationPhase = phase;
            if (string.IsNullOrEmpty(animationLayers[phase]) || string.IsNullOrEmpty(animationNames[phase])) return;
            int layer = focusAnimator.GetLayerIndex(animationLayers[phase]);
            if (layer < 0) return;
            int state = Animator.StringToHash(animationLayers[phase] + "." + animationNames[phase]);
            if (focusAnimator.HasState(layer, state)) focusAnimator.CrossFadeInFixedTime(state, .12f, layer, 0);
        }

        /// <summary>
        /// Builds a world-space 129-point ring with its own material instance, which Clear
        /// destroys, and a charge label 8 units above the root.
        /// </summary>
        void CreateFocus()
        {
            focusRoot = new GameObject("Arena Void Focus visual");
            var boundary = new GameObject("Capture boundary");
            boundary.transform.SetParent(focusRoot.transform, false);
            ring = boundary.AddComponent<LineRenderer>();
            ring.useWorldSpace = true;
            ring.positionCount = 129;
            ring.widthMultiplier = .3f;
            ring.numCornerVertices = ring.numCapVertices = 4;
			ringMaterial = new Material(ringShader.Result);
            ring.sharedMaterial = ringMaterial;

            var charge = new GameObject("Focus charge");
            charge.transform.SetParent(focusRoot.transform, false);
            charge.transform.localPosition = Vector3.up * 8;
            focusLabel = charge.AddComponent<TextMeshPro>();
            focusLabel.font = HGTextMeshProUGUI.defaultLanguageFont;
			focusLabel.fontSize = 5;
			focusLabel.alignment = TextAlignmentOptions.Center;
			focusLabel.rectTransform.sizeDelta = new Vector2(24, 9);
		}
    }
}
