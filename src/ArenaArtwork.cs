/*
 * Supplies sprites for map previews and pickups from addressable assets, loaded asynchronously and
 * cached by catalog index. Map builds a sprite from the loaded preview texture, or from the
 * scene's direct preview texture while the load is unfinished or failed. It caches the first
 * sprite it builds until Dispose. Pickup returns a direct icon or the loaded sprite, and null
 * until loading succeeds. ArenaOptionArt polls Pickup every frame until an image appears. Dispose
 * destroys the sprites Map created, releases all load handles and empties every cache.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace ArenaPvP
{
    internal static class ArenaArtwork
    {
        /// <summary>
        /// One load handle per scene index, started on first request and kept even if it failed.
        /// </summary>
        private static readonly Dictionary<int, AsyncOperationHandle<Texture>> maps = new Dictionary<int, AsyncOperationHandle<Texture>>();
        /// <summary>
        /// Sprites built by Map; they are created here, so Dispose destroys them.
        /// </summary>
        private static readonly Dictionary<int, Sprite> mapSprites = new Dictionary<int, Sprite>();
        /// <summary>
        /// Pickup load handles; their sprites belong to the loaded assets and are only released,
        /// never destroyed.
        /// </summary>
        private static readonly Dictionary<int, AsyncOperationHandle<Sprite>> pickups = new Dictionary<int, AsyncOperationHandle<Sprite>>();

        internal static Sprite Map(int index)
        {
            Sprite sprite;
            // Only a built sprite is cached; a null result is tried again on the next call.
            if (mapSprites.TryGetValue(index, out sprite))
                return sprite;
            var def = SceneCatalog.GetSceneDef((SceneIndex)index);
            if (!def)
                return null;
            Texture2D texture = null;
            var reference = def.previewTextureReference;
            if (reference != null && reference.RuntimeKeyIsValid())
            {
                AsyncOperationHandle<Texture> operation;
                // The first call starts the load and later calls reuse the handle, so each index
                // loads at most once until Dispose.
                if (!maps.TryGetValue(index, out operation))
                {
                    operation = Addressables.LoadAssetAsync<Texture>(reference.RuntimeKey);
                    maps.Add(index, operation);
                }
                // While the load is running or after it has failed, texture stays null and the
                // direct preview texture is used instead. Whichever sprite is built first stays
                // cached, even if the load finishes later.
                if (operation.IsDone && operation.Status == AsyncOperationStatus.Succeeded)
                    texture = operation.Result as Texture2D;
            }
            if (!texture)
                texture = def.previewTexture as Texture2D;
            if (!texture)
                return null;
            // Covers the whole texture with a centred pivot; a 512×256 texture gives Rect(0, 0,
            // 512, 256).
            sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            mapSprites.Add(index, sprite);
            return sprite;
        }

        internal static Sprite Pickup(int index)
        {
            var def = PickupCatalog.GetPickupDef(new PickupIndex(index));
            if (def == null)
                return null;
            // A directly assigned icon is returned without starting a load.
            if (def.iconSprite)
                return def.iconSprite;
            var reference = def.iconSpriteReference;
            if (reference == null || !reference.RuntimeKeyIsValid())
                return null;
            AsyncOperationHandle<Sprite> operation;
            if (!pickups.TryGetValue(index, out operation))
            {
                operation = Addressables.LoadAssetAsync<Sprite>(reference.RuntimeKey);
                pickups.Add(index, operation);
            }
            // Null while loading or after a failure, so callers have to ask again.
            if (!operation.IsDone || operation.Status != AsyncOperationStatus.Succeeded)
                return null;
            return operation.Result;
        }

        internal static void Dispose()
        {
            foreach (var sprite in mapSprites.Values)
            {
                if (sprite)
                    Object.Destroy(sprite);
            }
            foreach (var operation in maps.Values)
            {
                // IsValid skips handles that are no longer valid, so none is released twice.
                if (operation.IsValid())
                    Addressables.Release(operation);
            }
            foreach (var operation in pickups.Values)
            {
                if (operation.IsValid())
                    Addressables.Release(operation);
            }
            // After clearing, the next Map or Pickup call starts a fresh load.
            maps.Clear();
            mapSprites.Clear();
            pickups.Clear();
        }
    }

    internal sealed class ArenaOptionArt : MonoBehaviour
    {
        internal UnityEngine.UI.Image Image;
        /// <summary>
        /// -1 means no pickup is bound, and Refresh does nothing.
        /// </summary>
        private int pickup = -1;

        internal void Bind(int index)
        {
            pickup = index;
            // Hides the previous image until Pickup can supply the new one.
            Image.sprite = null;
            Image.enabled = false;
            Refresh();
        }

        internal void Set(Sprite sprite)
        {
            // A fixed sprite unbinds the pickup, so LateUpdate does not overwrite it.
            pickup = -1;
            Image.sprite = sprite;
            // The implicit bool conversion hides the image when sprite is null.
            Image.enabled = sprite;
        }

        private void LateUpdate()
        {
            // Polls every frame, so an image appears once its load completes; after that the same
            // sprite is assigned again each frame.
            Refresh();
        }

        private void Refresh()
        {
            if (pickup < 0 || !Image)
                return;
            var sprite = ArenaArtwork.Pickup(pickup);
            // Until a sprite is available, the image stays as Bind left it, hidden.
            if (sprite)
            {
                Image.sprite = sprite;
                Image.enabled = true;
            }
        }
    }
}
