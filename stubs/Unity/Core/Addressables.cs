// Stand-in for Unity Addressables: loads complete at once with a blank placeholder asset of the asked type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None = 0,
        Succeeded = 1,
        Failed = 2
    }

    internal sealed class LoadOperation
    {
        internal object result;
        internal AsyncOperationStatus status;
        internal bool released;
    }

    public partial struct AsyncOperationHandle<TObject> : IEnumerator
    {
        readonly LoadOperation operation;

        internal AsyncOperationHandle(LoadOperation operation)
        {
            this.operation = operation;
        }

        public bool IsValid() => operation != null && !operation.released;
        public bool IsDone => operation != null;
        public AsyncOperationStatus Status => operation?.status ?? AsyncOperationStatus.None;
        public TObject Result => operation?.result is TObject t ? t : default;

        object IEnumerator.Current => null;
        /// <summary>
        /// MoveNext is false from the start, so a coroutine that yields the handle resumes on the
        /// next frame. A real handle keeps the coroutine waiting while the load runs.
        /// </summary>
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }

        internal void Release()
        {
            if (operation != null)
                operation.released = true;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static partial class Addressables
    {
        static readonly Dictionary<(Type, string), Object> assets = new Dictionary<(Type, string), Object>();

        // host control: the asset a key loads (instead of a blank placeholder).
        public static void SetAsset(object key, Object asset)
        {
            assets[(asset.GetType(), key?.ToString() ?? "")] = asset;
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = new LoadOperation();
            // An unknown key fails here only when no placeholder can be built for the type. Real
            // Addressables fails the load with an invalid-key error, but this stub makes a blank
            // asset, caches it under the key and reports success.
            var asset = Find(typeof(TObject), key?.ToString() ?? "");
            op.result = asset;
            op.status = asset != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            return new AsyncOperationHandle<TObject>(op);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            handle.Release();
        }

        internal static void ResetCache()
        {
            assets.Clear();
        }

        static Object Find(Type type, string key)
        {
            foreach (var pair in assets)
                if (pair.Key.Item2 == key && type.IsAssignableFrom(pair.Key.Item1) && pair.Value)
                    return pair.Value;
            var asset = Placeholder(type, key);
            if (asset != null)
                assets[(asset.GetType(), key)] = asset;
            return asset;
        }

        static Object Placeholder(Type type, string key)
        {
            Object asset;
            string name = System.IO.Path.GetFileNameWithoutExtension(key);
            if (type == typeof(GameObject))
            {
                var go = new GameObject(name);
                go.isAssetRoot = true;
                go.sceneHandle = 0;
                asset = go;
            }
            else if (type == typeof(Texture) || type == typeof(Texture2D))
                asset = new Texture2D(4, 4);
            else if (type == typeof(Sprite))
            {
                var texture = new Texture2D(4, 4);
                asset = Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
                asset = ScriptableObject.CreateInstance(type);
            else if (typeof(Object).IsAssignableFrom(type) && !type.IsAbstract && !typeof(Component).IsAssignableFrom(type)
                && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                asset = (Object)Activator.CreateInstance(type, true);
            else
                return null;
            asset.name = name;
            return asset;
        }
    }

    public partial class AssetReference
    {
        public AssetReference(string guid)
        {
            AssetGUID = guid;
        }

        public string AssetGUID { get; set; } = "";
        public virtual object RuntimeKey => AssetGUID;

        public virtual bool RuntimeKeyIsValid()
        {
            return !string.IsNullOrEmpty(AssetGUID);
        }
    }

    public partial class AssetReferenceTexture : AssetReference
    {
        public AssetReferenceTexture(string guid) : base(guid)
        {
        }
    }

    public partial class AssetReferenceSprite : AssetReference
    {
        public AssetReferenceSprite(string guid) : base(guid)
        {
        }
    }
}
