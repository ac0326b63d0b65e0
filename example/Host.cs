// The host's part, which the game, Unity and the loader do in a real run: the game's content, the
// loader adding the plug-in, Unity starting it, the game starting, then what came of it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JungianHuntress_Persona3YukariMod;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Example
{
    public static class Host
    {
        /// <summary>
        /// The game's content: its HGStandard shader, its unlockables and the Huntress body, which
        /// is returned. The body catalog is not available yet.
        /// </summary>
        public static GameObject LoadGameContent()
        {
            Addressables.assets["RoR2/Base/Shaders/HGStandard.shader"] = new Shader { name = "HGStandard" };
            UnlockableDef unlockable = ScriptableObject.CreateInstance<UnlockableDef>();
            unlockable.cachedName = "HuntressOtherSkin";
            ContentManager.unlockableDefs = new[] { unlockable };
            BodyCatalog.availability = new ResourceAvailability();

            GameObject model = new GameObject("HuntressModel");
            foreach (string rendererName in new[] { "HuntressMesh", "HuntressScarfMesh" })
            {
                GameObject child = new GameObject(rendererName);
                child.AddComponent<Renderer>();
                child.transform.SetParent(model.transform);
            }
            SkinDef defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
            defaultSkin.name = "HuntressDefault";
            defaultSkin.nameToken = "HUNTRESS_DEFAULT_SKIN_NAME";
            defaultSkin.rootObject = model;
            model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };

            GameObject body = new GameObject("HuntressBody");
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            return body;
        }

        /// <summary>
        /// The loader adds the plug-in to its manager object, then Unity calls its Start.
        /// </summary>
        public static void StartPlugin()
        {
            var plugin = new GameObject("BepInEx_Manager").AddComponent<JungianHuntress_Persona3YukariModPlugin>();
            typeof(JungianHuntress_Persona3YukariModPlugin).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        }

        /// <summary>
        /// The game hands the body catalog its bodies and makes it available.
        /// </summary>
        public static void StartGame(params GameObject[] bodies)
        {
            BodyCatalog.SetBodyPrefabs(bodies);
            BodyCatalog.availability.MakeAvailable();
        }

        static void Main()
        {
            GameObject body = LoadGameContent();
            StartPlugin();
            StartGame(body);
            Language language = new Language(new Dictionary<string, string> { ["HUNTRESS_DEFAULT_SKIN_NAME"] = "Default" });
            language.LoadStrings();

            foreach (SkinDef skin in body.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>().skins)
            {
                Console.WriteLine($"{skin.name}: {skin.nameToken} reads \"{language.GetString(skin.nameToken)}\"");
                Console.WriteLine($"  icon {Name(skin.icon)}, base skins [{string.Join(", ", (skin.baseSkins ?? new SkinDef[0]).Select(Name))}], unlockable {skin.unlockableDef?.cachedName ?? "none"}");
                foreach (CharacterModel.RendererInfo info in skin.skinDefParams?.rendererInfos ?? new CharacterModel.RendererInfo[0])
                    Console.WriteLine($"  renderer info: {Name(info.renderer)}, material {Name(info.defaultMaterial)}, shader {Name(info.defaultMaterial?.shader)}");
                foreach (SkinDefParams.MeshReplacement replacement in skin.skinDefParams?.meshReplacements ?? new SkinDefParams.MeshReplacement[0])
                    Console.WriteLine($"  mesh replacement: {Name(replacement.renderer)}, mesh {Name(replacement.mesh)}");
            }
        }

        static string Name(UnityEngine.Object obj) => obj ? obj.name : "none";
    }
}
