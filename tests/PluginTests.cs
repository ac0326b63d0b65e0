// Starts the plug-in as the example joins it and checks what came of it. The host's stand-ins hold
// static state, so every test is in this one class, which xunit runs one test at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

public class PluginTests
{
    /// <summary>
    /// Loads the game's content, lets change alter it, then starts the plug-in and the game.
    /// Returns the Huntress model's skin controller and the log.
    /// </summary>
    static (ModelSkinController controller, string log) Run(Action<GameObject> change = null)
    {
        GameObject body = Host.LoadGameContent();
        // The controller is taken before change runs, so a test that swaps the model still holds
        // the original controller and can check that nothing was added to it.
        ModelSkinController controller = body.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>();
        change?.Invoke(body);
        // Console output is redirected and restored in finally, so a throwing start cannot leave
        // later tests writing into this log; the plug-in's warnings are read from it.
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try
        {
            Host.StartPlugin();
            Host.StartGame(body);
        }
        finally
        {
            Console.SetOut(console);
        }
        return (controller, log.ToString());
    }

    /// <summary>
    /// Missing objects stay in place as null rather than being dropped, so positions line up with
    /// the expected arrays, as with the scarf replacement's empty mesh below.
    /// </summary>
    static string[] Names(IEnumerable<UnityEngine.Object> objects) => objects.Select(obj => obj ? obj.name : null).ToArray();

    [Fact]
    public void BothOutfitsFollowTheDefaultSkin()
    {
        (ModelSkinController controller, string log) = Run();
        SkinDef[] skins = controller.skins;

        // A clean start writes nothing, so any warning would fail here.
        Assert.Equal("", log);
        Assert.Equal(new[] { "HuntressDefault", "YukariDefinition", "YukariScarfDefinition" }, Names(skins));
        Assert.Equal(new[] { "TORTEBEX_SKIN_YUKARIDEFINITION_NAME", "TORTEBEX_SKIN_YUKARISCARFDEFINITION_NAME" }, skins.Skip(1).Select(s => s.nameToken));
        Assert.Equal(new[] { "YukariDefinitionIcon", "YukariScarfDefinitionIcon" }, Names(skins.Skip(1).Select(s => s.icon)));
        // Each outfit has the default skin, and only it, as its base.
        Assert.All(skins.Skip(1), s => Assert.Equal(new[] { skins[0] }, s.baseSkins));
        // With no unlockable registered for the outfits, they stay unlocked; the last test
        // registers one.
        Assert.All(skins.Skip(1), s => Assert.Null(s.unlockableDef));

        // The Yukari outfit gives the scarf renderer a null mesh and draws only the body, while
        // the scarf outfit keeps the scarf renderer with its own material and replaces only the
        // body mesh.
        SkinDefParams yukari = skins[1].skinDefParams, scarf = skins[2].skinDefParams;
        Assert.Equal(new[] { "HuntressMesh" }, Names(yukari.rendererInfos.Select(i => i.renderer)));
        Assert.Equal(new[] { "YukariMaterial" }, Names(yukari.rendererInfos.Select(i => i.defaultMaterial)));
        Assert.Equal(new[] { "HuntressMesh", "HuntressScarfMesh" }, Names(yukari.meshReplacements.Select(r => r.renderer)));
        Assert.Equal(new[] { "YukariTakeba", null }, Names(yukari.meshReplacements.Select(r => r.mesh)));
        Assert.Equal(new[] { "HuntressMesh", "HuntressScarfMesh" }, Names(scarf.rendererInfos.Select(i => i.renderer)));
        Assert.Equal(new[] { "YukariMaterial", "Scarf" }, Names(scarf.rendererInfos.Select(i => i.defaultMaterial)));
        Assert.Equal(new[] { "HuntressMesh" }, Names(scarf.meshReplacements.Select(r => r.renderer)));
        Assert.Equal(new[] { "YukariTakeba" }, Names(scarf.meshReplacements.Select(r => r.mesh)));
    }

    [Fact]
    public void BundleMaterialsCarryTheGameShader()
    {
        SkinDef[] skins = Run().controller.skins;
        Material[] materials = skins[2].skinDefParams.rendererInfos.Select(i => i.defaultMaterial).ToArray();

        // Both outfits hold the very same material instance for the body.
        Assert.Same(materials[0], skins[1].skinDefParams.rendererInfos[0].defaultMaterial);
        // The shader must be the instance stored under that key, not a copy.
        Assert.All(materials, m => Assert.Same(Addressables.assets["RoR2/Base/Shaders/HGStandard.shader"], m.shader));
    }

    [Fact]
    public void BothNamesReadYukariAfterLoadStrings()
    {
        Run();
        // The token starts out with another value, so this checks that LoadStrings overwrites an
        // existing entry rather than keeping it.
        Language language = new Language(new Dictionary<string, string> { ["TORTEBEX_SKIN_YUKARIDEFINITION_NAME"] = "Other" });

        language.LoadStrings();

        Assert.Equal("Yukari", language.GetString("TORTEBEX_SKIN_YUKARIDEFINITION_NAME"));
        Assert.Equal("Yukari", language.GetString("TORTEBEX_SKIN_YUKARISCARFDEFINITION_NAME"));
    }

    [Fact]
    public void MissingScarfRendererIsReportedByFieldAndElement()
    {
        (ModelSkinController controller, string log) = Run(body => body.GetComponent<ModelLocator>().modelTransform.gameObject
            .GetComponentsInChildren<Renderer>(true).Single(r => r.name == "HuntressScarfMesh").name = "OtherMesh");

        // A single skin means neither outfit was added, though only the first outfit's warning is
        // checked.
        Assert.Single(controller.skins);
        Assert.Contains("[Warning:JungianHuntress_Persona3YukariMod] Failed to add \"YukariDefinition\" skin to \"HuntressBody\"", log);
        Assert.Contains("Field causing issue: Mesh Replacements, element: 1", log);
        Assert.Contains("Field causing issue: Renderer Infos, element: 1", log);
        Assert.Contains("There is no renderer with the name \"HuntressScarfMesh\"", log);
    }

    [Fact]
    public void ModelWithoutSkinControllerIsRefusedWithAWarning()
    {
        (ModelSkinController controller, string log) = Run(body => body.GetComponent<ModelLocator>().modelTransform = new GameObject("OtherModel").transform);

        Assert.Single(controller.skins);
        Assert.Contains("[Warning:JungianHuntress_Persona3YukariMod] Failed to add \"YukariScarfDefinition\" skin to \"HuntressBody\" because it doesn't have \"ModelSkinController\" component", log);
    }

    [Fact]
    public void OutfitsAreLockedBehindTheYukariTakebaUnlockable()
    {
        UnlockableDef yukari = ScriptableObject.CreateInstance<UnlockableDef>();
        yukari.cachedName = "Yukari Takeba";

        // The unlockable is appended after the game content is loaded and before the plug-in
        // starts.
        SkinDef[] skins = Run(body => ContentManager.unlockableDefs = ContentManager.unlockableDefs.Append(yukari).ToArray()).controller.skins;

        // Both outfits must point at that same instance.
        Assert.All(skins.Skip(1), s => Assert.Same(yukari, s.unlockableDef));
    }
}
