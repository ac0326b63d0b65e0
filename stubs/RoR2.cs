// Stand-in for the game's own code (RoR2): its catalogs, skins and string table as plain data,
// only the members that the plug-in, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    /// <summary>
    /// Runs its callbacks once the resource is made available, or at once when it already is.
    /// </summary>
    public class ResourceAvailability
    {
        bool available;
        Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
                callback();
            else
                onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            Action callbacks = onAvailable;
            onAvailable = null;
            callbacks?.Invoke();
        }
    }

    public static class BodyCatalog
    {
        public static ResourceAvailability availability = new ResourceAvailability();

        static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        /// <summary>
        /// The game hands the catalog its bodies, then makes it available.
        /// </summary>
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs) => bodyPrefabs = newBodyPrefabs;

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(body => body.name == bodyName);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
    }

    public class SkinDef : ScriptableObject
    {
        public SkinDefParams skinDefParams;
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
    }

    public class SkinDefParams : ScriptableObject
    {
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public CharacterModel.LightInfo[] lightReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        public struct GameObjectActivation { }

        public struct MeshReplacement
        {
            public Mesh mesh;
            public Renderer renderer;
        }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public Renderer renderer;
        }

        public struct LightInfo { }
    }

    /// <summary>
    /// One language's string table. A token with no string reads as the token itself.
    /// </summary>
    public class Language
    {
        readonly Dictionary<string, string> ownStrings;
        Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        public Language(Dictionary<string, string> ownStrings) => this.ownStrings = ownStrings;

        /// <summary>
        /// Loads the language's own strings in place of what the table held. Mods patch it, so it
        /// is never inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings() => stringsByToken = new Dictionary<string, string>(ownStrings);

        public void SetStringByToken(string token, string value) => stringsByToken[token] = value;

        public string GetString(string token) => stringsByToken.TryGetValue(token, out string value) ? value : token;
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        public static UnlockableDef[] unlockableDefs = Array.Empty<UnlockableDef>();
    }
}
