/*
 * Loads an asset bundle embedded in the assembly when the plugin starts, then gives two of its
 * materials the game's standard shader, loaded through Addressables. It hooks Language.LoadStrings
 * to add two name tokens, and once the body catalog is ready it builds two extra Huntress skins
 * and appends them to the model's skin controller. The static assetBundle is shared by every step,
 * so Start loads it before ReplaceShaders runs and before BodyCatalogInit is registered. Inside
 * each skin builder, every field assignment goes through TryCatchThrow, so a failure arrives as a
 * FieldException naming the field, which may wrap an ElementException naming the array element.
 */
using BepInEx;
using UnityEngine;
using System.Collections.Generic;
using RoR2;
using RoR2.ContentManagement;
using System.Linq;
using BepInEx.Logging;
using System.Runtime.CompilerServices;
using System;
using System.IO;
using System.Reflection;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace JungianHuntress_Persona3YukariMod
{
    [BepInPlugin("com.TorteBex.JungianHuntress_Persona3YukariMod", "JungianHuntress_Persona3YukariMod", "1.0.1")]
    public class JungianHuntress_Persona3YukariModPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Carries the label of the field whose assignment failed as its Message, with the original
        /// exception kept as InnerException.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException) { }
        }

        /// <summary>
        /// Index is the position, within the array being built, of the element whose check failed;
        /// it is logged together with the field label.
        /// </summary>
        private class ElementException : Exception
        {
            public int Index { get; }
            public ElementException(int index, string message) : base(message) => Index = index;
        }

        /// <summary>
        /// Set in Start, so InstanceLogger is null before then; every logging call below depends on
        /// Start having run first.
        /// </summary>
        internal static JungianHuntress_Persona3YukariModPlugin Instance { get; private set; }
        internal static ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// Loaded once in Start, and every asset path used by the shader swap and the skin builders
        /// is looked up in this bundle.
        /// </summary>
        static AssetBundle assetBundle;
        /// <summary>
        /// Holds each material whose shader was replaced, in the order ReplaceShaders lists them.
        /// </summary>
        static readonly List<Material> materialsWithRoRShader = new List<Material>();

        void Start()
        {
            Instance = this;

            // The bundle comes from a manifest resource inside this assembly rather than from a
            // file on disk, and the stream is disposed when the using block ends.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("JungianHuntress_Persona3YukariMod.tortebexjungianhuntress_persona3yukarimod"))
            {
                assetBundle = AssetBundle.LoadFromStream(stream);
            }

            // Defers skin creation until the catalog is populated, because FindBodyPrefab in the
            // builders needs the catalog in order to find the Huntress prefab.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // Installs a detour on Language.LoadStrings; the delegate type hands the hook the
            // original method plus the Language instance.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>)LanguageLoadStrings);

            ReplaceShaders();
        }

        private static void ReplaceShaders()
        {
            // The first argument is an Addressables key for the game's shader; the rest are
            // material paths inside the mod's bundle.
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                "Assets/Resources/YukariMaterial.mat",
                "Assets/Resources/Scarf.mat");
        }

        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the shader has loaded, and that one Shader instance
            // is then assigned to every listed material.
            Shader replacementShader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (var materialPath in materialPaths)
            {
                // If a path is not in the bundle, LoadAsset gives null and the next line throws,
                // so no material after it is processed.
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = replacementShader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// Runs the game's own loader first, then adds both tokens on top, for whichever language
        /// is being loaded; both tokens map to the same display text.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);

            self.SetStringByToken("TORTEBEX_SKIN_YUKARIDEFINITION_NAME", "Yukari");
            self.SetStringByToken("TORTEBEX_SKIN_YUKARISCARFDEFINITION_NAME", "Yukari");
        }

        /// <summary>
        /// Each builder catches its own exceptions, so a failure in the first skin does not stop
        /// the second. The call order decides the order in which the skins are appended.
        /// </summary>
        private static void BodyCatalogInit()
        {
            AddHuntressBodyYukariDefinitionSkin();
            AddHuntressBodyYukariScarfDefinitionSkin();
        }

        /// <summary>
        /// Builds a skin that swaps the HuntressMesh renderer's mesh for the bundled mesh and gives
        /// the HuntressScarfMesh renderer a null replacement mesh. A missing prefab, ModelLocator
        /// or ModelSkinController logs a warning and returns without changing anything.
        /// </summary>
        private static void AddHuntressBodyYukariDefinitionSkin()
        {
            string bodyName = "HuntressBody";
            string skinName = "YukariDefinition";

            try
            {
                SkinDef skin = null;
                ModelSkinController skinController = null;
                SkinDefParams skinParams = null;
                Renderer[] renderers = null;

                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                // A null modelTransform throws here; that exception is not a FieldException, so
                // the generic catch at the end logs it.
                GameObject model = modelLocator.modelTransform.gameObject;
                skinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Passing true also collects renderers on inactive children, so the name lookups
                // below can find them.
                renderers = model.GetComponentsInChildren<Renderer>(true);

                // Generate Skin
                skin = ScriptableObject.CreateInstance<SkinDef>();
                // Per-renderer data lives on this separate params object, linked to the skin. From
                // here on, each assignment is labelled through TryCatchThrow, and the first
                // failure skips everything after it, including appending the skin.
                skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
                skin.skinDefParams = skinParams;

                // Icon
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\JungianHuntress_Persona3YukariMod\\Icons\\YukariDefinitionIcon.png"));

                // Name
                skin.name = skinName;
                // This token matches one set in LanguageLoadStrings. Next, the controller's
                // skins[0] becomes the base skin, which throws an ElementException with index 0 if
                // the array is null or empty. The unlockable is looked up by cached name, and
                // FirstOrDefault leaves it null without failing when nothing matches.
                skin.nameToken = "TORTEBEX_SKIN_YUKARIDEFINITION_NAME";

                // Root
                skin.rootObject = model;

                // Base Skins
                TryCatchThrow("Base Skins", () => skin.baseSkins = new[] { ThrowIfOutOfBounds(0, "Index 0 is out of bounds of skins array", skinController.skins, 0) });

                // Unlockable Name
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Yukari Takeba"));

                // GameObject Activations
                TryCatchThrow("Game Object Activations", () => skinParams.gameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>());

                // Renderer Infos
                TryCatchThrow("Renderer Infos", () => skinParams.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        // The lookup by renderer name throws with element index 0 when no
                        // HuntressMesh renderer exists, and the whole Renderer Infos field then
                        // fails.
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/YukariMaterial.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = ThrowIfNull(0, "There is no renderer with the name \"HuntressMesh\"", renderers.FirstOrDefault(r => r.name == "HuntressMesh"))
                    }
                });

                // Mesh Replacements
                TryCatchThrow("Mesh Replacements", () => skinParams.meshReplacements = new[]
                {
                    new SkinDefParams.MeshReplacement
                    {
                        // The second element keeps mesh null for the scarf renderer, and its
                        // lookup reports element 1 if HuntressScarfMesh is missing, so the log
                        // shows which entry failed.
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\JungianHuntress_Persona3YukariMod\\Meshes\\YukariTakeba.mesh"),
                        renderer = ThrowIfNull(0, "There is no renderer with the name \"HuntressMesh\"", renderers.FirstOrDefault(r => r.name == "HuntressMesh"))
                    },
                    new SkinDefParams.MeshReplacement
                    {
                        mesh = null,
                        renderer = ThrowIfNull(1, "There is no renderer with the name \"HuntressScarfMesh\"", renderers.FirstOrDefault(r => r.name == "HuntressScarfMesh"))
                    }
                });

                // Light Info
                TryCatchThrow("Light Infos", () => skinParams.lightReplacements = new CharacterModel.LightInfo[]
                {
                });

                // Minion Skin Replacements
                TryCatchThrow("Minion Skin Replacements", () => skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>());

                // Projectile Ghost Replacements
                TryCatchThrow("Projectile Ghost Replacements", () => skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>());

                // Add To SkinController's Skins
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                // Resize copies the array into one that is one slot longer, and the new skin goes
                // into the last slot; for example, 3 skins become 4, with this skin at index 3.
                // The line is only reached when every step above has succeeded.
                skinController.skins[skinController.skins.Length - 1] = skin;
            }
            catch (FieldException ex)
            {
                // ex.Message is the field label given to TryCatchThrow, and an ElementException
                // inside it adds the element index and the check's own message.
                if (ex.InnerException is ElementException innerEx)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {ex.Message}, element: {innerEx.Index}");
                    InstanceLogger.LogWarning(innerEx.Message);
                    InstanceLogger.LogError(ex.InnerException);
                }
                else
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                    InstanceLogger.LogError(ex.InnerException);
                }
            }

            catch (Exception ex)
            {
                // Catches failures outside TryCatchThrow, such as a null modelTransform or a null
                // skins array during Resize.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Same flow as the YukariDefinition builder, with two differences: it adds a second
        /// renderer info that gives the scarf renderer Scarf.mat, and it replaces only the body
        /// mesh, so the scarf keeps its mesh.
        /// </summary>
        private static void AddHuntressBodyYukariScarfDefinitionSkin()
        {
            string bodyName = "HuntressBody";
            string skinName = "YukariScarfDefinition";

            try
            {
                SkinDef skin = null;
                ModelSkinController skinController = null;
                SkinDefParams skinParams = null;
                Renderer[] renderers = null;

                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                GameObject model = modelLocator.modelTransform.gameObject;
                skinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                renderers = model.GetComponentsInChildren<Renderer>(true);

                // Generate Skin
                skin = ScriptableObject.CreateInstance<SkinDef>();
                skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
                skin.skinDefParams = skinParams;

                // Icon
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\JungianHuntress_Persona3YukariMod\\Icons\\YukariScarfDefinitionIcon.png"));

                // Name
                skin.name = skinName;
                skin.nameToken = "TORTEBEX_SKIN_YUKARISCARFDEFINITION_NAME";

                // Root
                skin.rootObject = model;

                // Base Skins
                TryCatchThrow("Base Skins", () => skin.baseSkins = new[] { ThrowIfOutOfBounds(0, "Index 0 is out of bounds of skins array", skinController.skins, 0) });

                // Unlockable Name
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Yukari Takeba"));

                // GameObject Activations
                TryCatchThrow("Game Object Activations", () => skinParams.gameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>());

                // Renderer Infos
                TryCatchThrow("Renderer Infos", () => skinParams.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        // The scarf renderer's lookup in the next element reports index 1, which
                        // matches its position in this array.
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/YukariMaterial.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = ThrowIfNull(0, "There is no renderer with the name \"HuntressMesh\"", renderers.FirstOrDefault(r => r.name == "HuntressMesh"))
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/Scarf.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = ThrowIfNull(1, "There is no renderer with the name \"HuntressScarfMesh\"", renderers.FirstOrDefault(r => r.name == "HuntressScarfMesh"))
                    }
                });

                // Mesh Replacements
                TryCatchThrow("Mesh Replacements", () => skinParams.meshReplacements = new[]
                {
                    new SkinDefParams.MeshReplacement
                    {
                        // There is a single replacement here, so a HuntressMesh lookup failure
                        // reports element 0.
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\JungianHuntress_Persona3YukariMod\\Meshes\\YukariTakeba.mesh"),
                        renderer = ThrowIfNull(0, "There is no renderer with the name \"HuntressMesh\"", renderers.FirstOrDefault(r => r.name == "HuntressMesh"))
                    }
                });

                // Light Info
                TryCatchThrow("Light Infos", () => skinParams.lightReplacements = new CharacterModel.LightInfo[]
                {
                });

                // Minion Skin Replacements
                TryCatchThrow("Minion Skin Replacements", () => skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>());

                // Projectile Ghost Replacements
                TryCatchThrow("Projectile Ghost Replacements", () => skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>());

                // Add To SkinController's Skins
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                // When both builders succeed, the controller ends up with two more skins, with
                // this one last because BodyCatalogInit calls this builder second.
                skinController.skins[skinController.skins.Length - 1] = skin;
            }
            catch (FieldException ex)
            {
                // The logging is the same as in the first builder: the field label, plus the
                // element index and message when an ElementException is the cause.
                if (ex.InnerException is ElementException innerEx)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {ex.Message}, element: {innerEx.Index}");
                    InstanceLogger.LogWarning(innerEx.Message);
                    InstanceLogger.LogError(ex.InnerException);
                }
                else
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                    InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                    InstanceLogger.LogError(ex.InnerException);
                }
            }

            catch (Exception ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Returns value unchanged unless it equals expected, in which case it throws an
        /// ElementException carrying the given element index.
        /// </summary>
        private static T ThrowIfEquals<T>(int index, string message, T value, T expected) where T : Enum
        {
            if (value.Equals(expected))
                throw new ElementException(index, message);
            return value;
        }
        /// <summary>
        /// Throws when the array is null or too short, so elementIndex 0 with an empty array
        /// throws. Otherwise it returns the element, which may itself be null.
        /// </summary>
        private static T ThrowIfOutOfBounds<T>(int index, string message, T[] array, int elementIndex) where T : class
        {
            if (array == null || array.Length <= elementIndex)
                throw new ElementException(index, message);
            return array[elementIndex];
        }


        /// <summary>
        /// Lets a null-check sit inline in an object initializer, so a failed lookup reports the
        /// index of the element being built.
        /// </summary>
        private static T ThrowIfNull<T>(int index, string message, T value) where T : class
        {
            if (value == null)
                throw new ElementException(index, message);
            return value;
        }

        /// <summary>
        /// A null action does nothing. Any exception is rethrown as a FieldException carrying the
        /// label, and the original becomes InnerException, which is how the builders' catch blocks
        /// find an ElementException.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try { action?.Invoke(); }
            catch (Exception ex) 
            {
                throw new FieldException(message, ex);
            }
        }

        /// <summary>
        /// Adds a T only when obj is not null and has no T already, so calling it twice never adds
        /// a duplicate.
        /// </summary>
        private static void TryAddComponent<T>(GameObject obj) where T : Component
        {
            if (obj && !obj.GetComponent<T>())
                obj.AddComponent<T>();
        }
    }
}
