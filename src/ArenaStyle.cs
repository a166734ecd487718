/*
 * Creates UI pieces in code: labels, full-stretch placement, and borders that add a child
 * ArenaBorder and give a sprite-less Image a shared soft sliced sprite. The 16x16 texture and its
 * sprite are built on first use, cached in static fields, and released by Dispose.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ArenaPvP
{
	// Small helpers keep menu creation readable without adding a serialized UI asset path.
	internal static class ArenaStyle
	{
		private static Texture2D panelTexture;
		private static Sprite panelSprite;

		internal static void Border(GameObject target, Color color, float width = 1)
		{
			var image = target.GetComponent<Image>();
			// Only images without a sprite get the soft panel, so existing artwork is kept.
			if (image && !image.sprite)
			{
				image.sprite = SoftPanel();
				image.type = Image.Type.Sliced;
			}
			var border = new GameObject("Smooth border", typeof(RectTransform), typeof(LayoutElement));
			border.transform.SetParent(target.transform, false);
			Fill(border.GetComponent<RectTransform>());
			// ignoreLayout keeps grid and other layout groups from treating the border as a cell.
			border.GetComponent<LayoutElement>().ignoreLayout = true;
			var accent = border.AddComponent<ArenaBorder>();
			accent.color = color;
			accent.Width = width;
			// Lets clicks pass through the border to the element beneath.
			accent.raycastTarget = false;
		}

		private static Sprite SoftPanel()
		{
			if (panelSprite) return panelSprite;
			panelTexture = new Texture2D(16, 16, TextureFormat.RGBA32, true) { name = "Arena soft panel", filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp, anisoLevel = 4 };
			for (var y = 0; y < 16; y++)
				for (var x = 0; x < 16; x++)
				{
					// Alpha is the distance to the nearest edge, clamped to 1, so x = 0 gives 0
					// and x = 1 gives 1. The result is an opaque square with a transparent
					// one-pixel rim.
					var distance = Mathf.Min(Mathf.Min(x, 15 - x), Mathf.Min(y, 15 - y));
					panelTexture.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(distance)));
				}
			// Generates mipmaps and marks the texture non-readable, dropping its CPU-side copy.
			panelTexture.Apply(true, true);
			// A 2 px slicing border keeps the transparent rim and corners from stretching when
			// sliced to any size.
			panelSprite = Sprite.Create(panelTexture, new Rect(0, 0, 16, 16), new Vector2(.5f, .5f), 100, 0, SpriteMeshType.Tight, new Vector4(2, 2, 2, 2));
			return panelSprite;
		}

		// Runtime-created assets are cached for the active game session; release them during unload cleanup.
		internal static void Dispose()
		{
			if (panelSprite) Object.Destroy(panelSprite);
			if (panelTexture) Object.Destroy(panelTexture);
			panelSprite = null;
			panelTexture = null;
		}

		internal static void Fill(RectTransform rect, float left = 0, float top = 0, float right = 0, float bottom = 0)
		{
			rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
			// The offsets inset each edge. Fill(rect, 5, 5, 5, 47) leaves 5 px on three sides and
			// 47 px at the bottom.
			rect.offsetMin = new Vector2(left, bottom); rect.offsetMax = new Vector2(-right, -top);
		}

		internal static TMP_Text Label(Transform parent, string name, TMP_FontAsset font, float size, TextAlignmentOptions alignment)
		{
			var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
			go.transform.SetParent(parent, false);
			var text = go.GetComponent<TextMeshProUGUI>();
			// raycastTarget is off so labels never block clicks on the buttons they sit on.
			text.font = font; text.fontSize = size; text.alignment = alignment; text.color = Color.white; text.raycastTarget = false;
			return text;
		}
	}
}
