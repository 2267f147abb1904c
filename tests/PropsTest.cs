/*
 * Checks the hover-driven prop animation, the emissive light and the edit-mode scale fixer. Props
 * get a generated AnimatorController with named states; the second argument of Frames sets the
 * frame step, 0.1 or 0.05, so sampled clip times can be traced step by step, and Host.Set changes
 * private fields between calls. Light tests read the emission colour from a property block or from
 * material copies.
 */
using UnityEditor;
using UnityEditor.Animations;
using UnityEngine;
using Xunit;

public class PropsTest : SceneTest
{
    static AnimatorController Controller(params string[] states)
    {
        // A unique path keeps each call's controller from overwriting another's.
        var controller = AnimatorController.CreateAnimatorControllerAtPath(AssetDatabase.GenerateUniqueAssetPath("Assets/Test.controller"));
        foreach (var state in states) controller.layers[0].stateMachine.AddState(state);
        return controller;
    }

    static Animator Animator(GameObject go, params string[] states)
    {
        var animator = go.AddComponent<Animator>();
        animator.runtimeAnimatorController = Controller(states);
        return animator;
    }

    static AnimationClip Clip() => new AnimationClip { name = "Open", frameRate = 24f, length = 2f };

    static string Playing(Animator animator, string state) => animator.GetCurrentAnimatorStateInfo(0).IsName(state) ? state : "other";

    [Fact]
    public void PropSamplesItsClipOnHoverAndBackOnExit()
    {
        var prop = new GameObject("Prop");
        var animator = Animator(prop, "Idle");
        var clip = Clip();
        Add<ReproducirClipProp>(prop, ("animatorClip", clip));
        Frames(1, 0.1f);
        Assert.Equal("Idle", Playing(animator, "Idle"));

        prop.SendMessage("OnMouseEnter");
        // Entering samples one 0.1 step at once and four frames add 0.4, giving 0.5; the Animator
        // is off while the clip is sampled.
        Frames(4, 0.1f);
        Assert.Equal(0.5f, clip.sampledTime, 4);
        Assert.False(animator.enabled);
        Frames(20, 0.1f);
        // Sampling stops at the clip length, 2, and the Animator is switched back on.
        Assert.Equal(2f, clip.sampledTime);
        Assert.True(animator.enabled);

        animator.Play("Open", 0, 1f);
        prop.SendMessage("OnMouseExit");
        // Leaving steps back at once to 1.9, then four frames to 1.5.
        Frames(4, 0.1f);
        Assert.Equal(1.5f, clip.sampledTime, 4);
        Frames(20, 0.1f);
        Assert.Equal(0f, clip.sampledTime);
        Assert.True(animator.enabled);
        // Back at 0 the prop returns to Idle although Open was playing.
        Assert.Equal("Idle", Playing(animator, "Idle"));
    }

    [Fact]
    public void LeavingDuringTheForwardSamplingLeavesTheAnimatorEnabled()
    {
        var prop = new GameObject("Prop");
        var animator = Animator(prop, "Idle");
        var clip = new AnimationClip { name = "Open", frameRate = 10f, length = 2f };
        Add<ReproducirClipProp>(prop, ("animatorClip", clip));
        Frames(1, 0.05f);
        prop.SendMessage("OnMouseEnter");
        Frames(2, 0.05f);
        prop.SendMessage("OnMouseExit");
        // Entry sampled 0.05, two frames made 0.15, and the exit's own step back gives 0.1.
        Assert.Equal(0.1f, clip.sampledTime, 4);
        Frames(45, 0.05f);
        Assert.Equal(0f, clip.sampledTime);
        // After the backward run reaches 0 the Animator is enabled, as after a full forward run.
        Assert.True(animator.enabled);
    }

    [Fact]
    public void InvertedClipSamplesFromItsEnd()
    {
        var prop = new GameObject("Prop");
        var clip = Clip();
        Add<ReproducirClipProp>(prop, ("animatorClip", clip), ("invertClipDirection", true));
        Frames(1, 0.1f);
        prop.SendMessage("OnMouseEnter");
        // Inverted, entering starts at the end: 2 minus one 0.1 step.
        Assert.Equal(1.9f, clip.sampledTime, 4);
        Frames(4, 0.1f);
        Assert.Equal(1.5f, clip.sampledTime, 4);
    }

    [Fact]
    public void PropDrivesTheAnimatorWithoutSampling()
    {
        var go = new GameObject("Prop");
        var animator = Animator(go, "Idle", "Open", "Close");
        var prop = Add<ReproducirClipProp>(go, ("triggerName", "Go"));
        // Without a clip to sample, PlayClip sets the trigger named by triggerName.
        prop.PlayClip();
        Assert.Equal("Go", animator.lastTrigger);

        Host.Set(prop, "useTrigger", false);
        Host.Set(prop, "stateName", "Open");
        // With useTrigger off, PlayClip plays stateName directly and PlayReverse plays
        // reverseStateName.
        prop.PlayClip();
        Assert.Equal("Open", Playing(animator, "Open"));
        Host.Set(prop, "reverseStateName", "Close");
        prop.PlayReverse();
        Assert.Equal("Close", Playing(animator, "Close"));

        Host.Set(prop, "stateName", "Missing");
        prop.PlayClip();
        Assert.Contains(errors, e => e.Contains("State not found on layer 0: Missing"));
        // A name of only whitespace counts as empty and logs a different error than an unknown
        // state.
        Host.Set(prop, "stateName", " ");
        prop.PlayClip();
        Assert.Contains(errors, e => e.Contains("stateName is empty"));
    }

    [Fact]
    public void LegacyAnimationPlaysBothWays()
    {
        var go = new GameObject("Prop");
        var animation = go.AddComponent<Animation>();
        var clip = Clip();
        Add<ReproducirClipProp>(go, ("legacyClip", clip), ("reverseSpeed", 2f));
        go.SendMessage("OnMouseEnter");
        Assert.True(animation.IsPlaying("Open"));

        go.SendMessage("OnMouseExit");
        // Reverse runs at minus reverseSpeed from the clip end, time 2, on the same animation.
        Assert.Equal((-2f, 2f), (animation["Open"].speed, animation["Open"].time));
        Assert.True(animation.IsPlaying("Open"));
    }

    [Fact]
    public void EditorCreatesAControllerForTheClip()
    {
        var go = new GameObject("My Prop");
        var animator = go.AddComponent<Animator>();
        var clip = Clip();
        Add<ReproducirClipProp>(go, ("animatorClip", clip));
        go.SendMessage("OnValidate");

        var controller = (AnimatorController)animator.runtimeAnimatorController;
        // StartsWith, since a unique path may add a suffix; the controller is named after the
        // object and marked dirty so the editor saves it.
        Assert.StartsWith("Assets/Generated/AutoControllers/My Prop_Controller", AssetDatabase.GetAssetPath(controller));
        Assert.Same(clip, controller.layers[0].stateMachine.defaultState.motion);
        Assert.True(EditorUtility.IsDirty(controller));
    }

    static Color Emission(Renderer renderer)
    {
        var block = new MaterialPropertyBlock();
        // Reads the block for material index 1, the index the lamp tests write to.
        renderer.GetPropertyBlock(block, 1);
        return block.GetColor(Shader.PropertyToID("_EmissionColor"));
    }

    [Fact]
    public void LightGlowsWithItsColourTimesIntensity()
    {
        var go = new GameObject("Lamp");
        var renderer = go.AddComponent<Renderer>();
        var lamp = Add<ManejoEmissionLuces>(go, ("glitchEnabled", false), ("materialIndex", 1), ("emissionColor", Color.cyan), ("intensity", 2f));
        // The emission is colour times intensity, set as soon as the component is added; each
        // setter updates it at once.
        Assert.Equal(Color.cyan * 2f, Emission(renderer));

        lamp.SetIntensity(3f);
        Assert.Equal(Color.cyan * 3f, Emission(renderer));
        lamp.SetEmissionColor(Color.magenta);
        Assert.Equal(Color.magenta * 3f, Emission(renderer));
    }

    [Fact]
    public void LightOnMaterialsAndGlitching()
    {
        var go = new GameObject("Lamp");
        var renderer = go.AddComponent<Renderer>();
        renderer.sharedMaterials = new[] { new Material(), new Material() };
        Add<ManejoEmissionLuces>(go, ("glitchEnabled", false), ("materialIndex", 1), ("useMaterialPropertyBlock", false), ("intensity", 2f));
        var id = Shader.PropertyToID("_EmissionColor");
        // With blocks off, the colour goes to the material copy at materialIndex, and _EMISSION is
        // switched on for that material only.
        Assert.Equal(Color.white * 2f, renderer.materials[1].GetColor(id));
        Assert.True(renderer.materials[1].IsKeywordEnabled("_EMISSION"));
        Assert.False(renderer.materials[0].IsKeywordEnabled("_EMISSION"));

        var outOfRange = new GameObject("Far").AddComponent<Renderer>();
        outOfRange.sharedMaterials = new[] { new Material() };
        Add<ManejoEmissionLuces>(outOfRange.gameObject, ("glitchEnabled", false), ("materialIndex", 3), ("useMaterialPropertyBlock", false));
        // An index past the material count changes nothing and is expected not to fail.
        Assert.False(outOfRange.materials[0].IsKeywordEnabled("_EMISSION"));

        var glitch = new GameObject("Glitch").AddComponent<Renderer>();
        var lamp = Add<ManejoEmissionLuces>(glitch.gameObject, ("materialIndex", 1), ("intensity", 2f), ("glitchOffChance", 0f),
            ("glitchMinIntensity", 3f), ("glitchMaxIntensity", 3f));
        Frames(1);
        // Glitch with no chance of going off and min and max both 3 gives white × 6 with intensity
        // 2.
        Assert.Equal(Color.white * 6f, Emission(glitch));
        Host.Set(lamp, "glitchOffChance", 1f);
        Frames(10, 0.1f);
        // An off chance of 1 turns the light black within ten 0.1-second frames.
        Assert.Equal(Color.white * 0f, Emission(glitch));
    }

    [Fact]
    public void LightFreesItsMaterialCopiesAndMakesNoneInEditMode()
    {
        var id = Shader.PropertyToID("_EmissionColor");
        var played = new GameObject("Played").AddComponent<Renderer>();
        played.sharedMaterials = new[] { new Material() };
        Add<ManejoEmissionLuces>(played.gameObject, ("glitchEnabled", false), ("useMaterialPropertyBlock", false));
        var copy = played.materials[0];
        Object.Destroy(played.gameObject);
        Frames(1);
        // Destroying the object is expected to destroy its material copy too; Unity's == reports a
        // destroyed object as null.
        Assert.True(copy == null);

        Application.isPlaying = false;
        var shared = new Material();
        var edited = new GameObject("Edited").AddComponent<Renderer>();
        edited.sharedMaterials = new[] { shared };
        var lamp = Add<ManejoEmissionLuces>(edited.gameObject, ("glitchEnabled", false), ("useMaterialPropertyBlock", false));
        Host.Set(lamp, "intensity", 3f);
        edited.gameObject.SendMessage("OnValidate");
        // In edit mode no copy is made: OnValidate writes intensity 3 into the shared material
        // itself.
        Assert.Same(shared, edited.sharedMaterials[0]);
        Assert.Equal(Color.white * 3f, shared.GetColor(id));
    }

    [Fact]
    public void ScaleIsMadePositiveInEditModeOnly()
    {
        Application.isPlaying = false;
        var edited = new GameObject("Edited").transform;
        edited.localScale = new Vector3(-2f, 1f, -3f);
        edited.gameObject.AddComponent<NormalizeScaleInEditor>();
        // Adding the component changes nothing yet; the first frame makes each negative scale axis
        // positive.
        Assert.Equal(new Vector3(-2f, 1f, -3f), edited.localScale);
        Frames(1);
        Assert.Equal(new Vector3(2f, 1f, 3f), edited.localScale);

        Application.isPlaying = true;
        var played = new GameObject("Played").transform;
        played.localScale = new Vector3(-2f, 1f, -3f);
        played.gameObject.AddComponent<NormalizeScaleInEditor>();
        Frames(1);
        // In play mode the negative scale is left alone.
        Assert.Equal(new Vector3(-2f, 1f, -3f), played.localScale);
    }
}
