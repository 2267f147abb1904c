/*
 * Tests the menu and slide UI components through the SceneTest base: each test builds a component
 * with its serialized fields set before Awake, advances the fake clock with Frames, simulates
 * input with Input.SetMouseButtonDown or SendMessage, then checks the objects and state the
 * component produced. Menu builds a canvas with a named background child, so the lookup helpers
 * depend on those names. Slide, fade and hover timings are checked by counting frames of a known
 * length against configured durations.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

public class UiTest : SceneTest
{
    /// <summary>
    /// Both lookups go by child name, so if Menu renames MenuCanvas or Background, these return
    /// null and the tests fail with null references rather than assertion messages.
    /// </summary>
    static Transform Canvas(Menu menu) => menu.transform.Find("MenuCanvas");
    static Transform Background(Menu menu) => Canvas(menu).Find("Background");

    /// <summary>
    /// Runs one frame after pressing so that a component polling input in Update sees the press.
    /// </summary>
    static void Click()
    {
        Input.SetMouseButtonDown(0);
        Frames(1);
    }

    /// <summary>Menu's private overlay entries, as a scene file holds them.</summary>
    static Array Overlays(params (string name, bool enabled)[] entries)
    {
        // The entry type is private and nested in Menu, so it is found by reflection and filled
        // through Host.Set, the same path Add uses, and the typed array can then be passed as the
        // overlayImages value.
        var type = typeof(Menu).GetNestedType("OverlayImage", BindingFlags.NonPublic);
        var array = Array.CreateInstance(type, entries.Length);
        for (int i = 0; i < entries.Length; i++)
        {
            var entry = Activator.CreateInstance(type);
            Host.Set(entry, "name", entries[i].name);
            Host.Set(entry, "enabled", entries[i].enabled);
            array.SetValue(entry, i);
        }
        return array;
    }

    [Fact]
    public void MenuBuildsItsCanvasAndLoadsOnClick()
    {
        // With a one second delay and Dt of 1/60, the first click lands on frame 31, about 0.52 s,
        // and must be ignored; the second lands on frame 62, about 1.03 s, and must load the
        // scene.
        var menu = Add<Menu>("Menu", ("targetSceneName", "Game"), ("secondsBeforeClickEnabled", 1f), ("fallbackColor", Color.cyan));
        var canvas = Canvas(menu).GetComponent<Canvas>();
        var scaler = canvas.GetComponent<CanvasScaler>();
        Assert.Equal(RenderMode.ScreenSpaceOverlay, canvas.renderMode);
        Assert.Equal((CanvasScaler.ScaleMode.ScaleWithScreenSize, new Vector2(1920f, 1080f)), (scaler.uiScaleMode, scaler.referenceResolution));
        Assert.NotNull(canvas.GetComponent<GraphicRaycaster>());
        var background = (RectTransform)Background(menu);
        Assert.Equal((Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero), (background.anchorMin, background.anchorMax, background.offsetMin, background.offsetMax));
        Assert.Equal(Color.cyan, background.GetComponent<Image>().color);

        Frames(30);
        Click();
        // The active scene's name stays empty until some load happens, so an empty name shows the
        // click did nothing.
        Assert.Equal("", SceneManager.GetActiveScene().name);
        Frames(30);
        Click();
        Assert.Equal("Game", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void MenuVideoBackground()
    {
        // With 300 frames, a non-looping player that reaches its loop point is expected to stop on
        // the last frame, 299.
        var clip = new VideoClip { audioTrackCount = 2, frameCount = 300 };
        var menu = Add<Menu>("Menu", ("backgroundVideo", clip), ("backgroundSprite", new Sprite()), ("enableVideoAudio", true), ("muteVideoAudio", false));
        var player = Background(menu).GetComponent<VideoPlayer>();
        var texture = (RenderTexture)Background(menu).GetComponent<RawImage>().texture;
        Assert.Null(Background(menu).GetComponent<Image>());
        // With no videoRenderTexture given, the menu makes its own texture at the canvas reference
        // resolution.
        Assert.Equal((1920, 1080), (texture.width, texture.height));
        Assert.Same(texture, player.targetTexture);
        Assert.Equal((true, false), (player.isPlaying, player.isLooping));
        Assert.Equal((true, false), (player.IsAudioTrackEnabled(1), player.GetDirectAudioMute(1)));

        player.ReachLoopPoint();
        Assert.Equal((299L, false), (player.frame, player.isPlaying));
        // Disabling and re-enabling must keep the texture the menu created; only destroying the
        // menu's GameObject may release it. Unity's == null is used because a destroyed object
        // compares equal to null while the reference stays.
        menu.enabled = false;
        menu.enabled = true;
        Frames(1);
        Assert.False(texture == null);
        UnityEngine.Object.Destroy(menu.gameObject);
        Frames(1);
        Assert.True(texture == null);

        // A texture passed in through videoRenderTexture belongs to the caller, so disabling the
        // menu must leave it alive; without enableVideoAudio the player gets no audio output.
        var assigned = new RenderTexture(64, 64, 0);
        var silent = Add<Menu>("Silent", ("backgroundVideo", clip), ("videoRenderTexture", assigned));
        var silentPlayer = Background(silent).GetComponent<VideoPlayer>();
        Assert.Equal((VideoAudioOutputMode.None, false), (silentPlayer.audioOutputMode, silentPlayer.IsAudioTrackEnabled(1)));
        silent.enabled = false;
        Assert.False(assigned == null);
    }

    [Fact]
    public void MenuSpriteTextureOverlaysTextAndMusic()
    {
        var sprite = new Sprite();
        var music = new AudioClip();
        var menu = Add<Menu>("Menu", ("backgroundSprite", sprite), ("enableOverlayImages", true),
            ("overlayImages", Overlays(("A", true), ("Off", false), ("B", true))), ("enableMenuText", true), ("menuMusic", music),
            ("secondsBeforeClickEnabled", 0f));
        Assert.Same(sprite, Background(menu).GetComponent<Image>().sprite);
        // Disabled overlay entries are skipped entirely, and enabled ones keep their order between
        // the background and the text.
        Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { "Background", "A", "B", "MenuText" }.Select(n => Canvas(menu).Find(n).GetSiblingIndex()));
        Assert.Null(Canvas(menu).Find("Off"));
        var text = Canvas(menu).Find("MenuText").GetComponent<Text>();
        Assert.Equal(("Presiona para continuar", "LegacyRuntime.ttf"), (text.text, text.font.name));
        var source = menu.GetComponent<AudioSource>();
        Assert.Equal((music, true, true), (source.clip, source.loop, source.isPlaying));

        var texture = new Texture2D(4, 4);
        // A texture background uses a RawImage instead of an Image.
        var textured = Add<Menu>("Textured", ("backgroundTexture", texture));
        Assert.Same(texture, Background(textured).GetComponent<RawImage>().texture);

        // An empty target scene name makes a click do nothing.
        Click();
        Assert.Equal("", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void MenuReplacesTheGraphicOfAnExistingBackground()
    {
        // Each case prebuilds Menu/MenuCanvas/Background holding the wrong graphic for the given
        // source; Menu must reuse that child and swap its graphic without logging errors. Single
        // fails if the old graphic survives or a second background appears.
        foreach (var (field, value, had, want) in new (string, object, Type, Type)[]
        {
            ("backgroundVideo", new VideoClip(), typeof(Image), typeof(RawImage)),
            ("backgroundTexture", new Texture2D(4, 4), typeof(Image), typeof(RawImage)),
            ("backgroundSprite", new Sprite(), typeof(RawImage), typeof(Image)),
        })
        {
            var go = new GameObject("Menu");
            var canvas = new GameObject("MenuCanvas");
            canvas.AddComponent<Canvas>();
            canvas.transform.SetParent(go.transform, false);
            var background = new GameObject("Background");
            background.AddComponent<RectTransform>();
            background.AddComponent(had);
            background.transform.SetParent(canvas.transform, false);
            // Add reactivates the object, so Awake runs here against the prebuilt hierarchy.
            Add<Menu>(go, (field, value));
            Frames(1);

            Assert.Empty(errors);
            Assert.IsType(want, background.GetComponentsInChildren<Graphic>().Single());
        }
    }

    /// <summary>
    /// The controller's own Image shows the slide and the child Image is the fade overlay; a 0.1 s
    /// fade is six frames at Dt. One frame runs so setup done at start applies before tests look.
    /// </summary>
    static SlideMenuController Slideshow(int startIndex, params SlideMenuController.Slide[] slides)
    {
        var go = new GameObject("Slides");
        go.AddComponent<Image>();
        var overlay = new GameObject("Fade").AddComponent<Image>();
        overlay.transform.SetParent(go.transform, false);
        var controller = Add<SlideMenuController>(go, ("slides", slides.ToList()), ("startIndex", startIndex), ("fadeOverlay", overlay), ("fadeDuration", 0.1f));
        Frames(1);
        return controller;
    }

    static Sprite Shown(SlideMenuController controller) => controller.GetComponent<Image>().sprite;

    static SlideMenuController.Slide Slide(Sprite sprite, SlideMenuController.ActionType action = SlideMenuController.ActionType.NextSlide, string scene = null, int target = 0) =>
        new SlideMenuController.Slide { sprite = sprite, actionType = action, sceneName = scene, targetIndex = target };

    [Fact]
    public void SlideClickFadesToTheNextSlide()
    {
        Sprite first = new Sprite(), second = new Sprite();
        var controller = Slideshow(0, Slide(first), Slide(second), Slide(new Sprite()));
        var fade = controller.transform.Find("Fade").GetComponent<Image>();
        Assert.Same(first, Shown(controller));

        // A full fade is out then in, about twelve frames. The extra TriggerAction at frame ten
        // falls inside it, and the test expects it to be ignored, because the second slide, not
        // the third, is shown at the end.
        controller.OnPointerClick(new PointerEventData());
        float peak = 0f;
        for (int i = 0; i < 30; i++)
        {
            Frames(1);
            peak = Mathf.Max(peak, fade.color.a);
            if (i == 9) controller.TriggerAction();
        }
        Assert.Equal((1f, 0f), (peak, fade.color.a));
        Assert.Same(second, Shown(controller));
    }

    [Fact]
    public void SlideActionsAndSteps()
    {
        Sprite a = new Sprite(), b = new Sprite(), c = new Sprite();
        // A start index of 7 with three slides is expected to clamp to the last slide, c.
        var controller = Slideshow(7, Slide(a, SlideMenuController.ActionType.LoadScene, "Game"), Slide(b, SlideMenuController.ActionType.LoadScene, ""),
            Slide(c, SlideMenuController.ActionType.GoToSlideIndex, target: 1));
        Assert.Same(c, Shown(controller));

        // Thirty frames, half a second, let any fade finish before the next assertion.
        void Run(Action action)
        {
            action();
            Frames(30);
        }

        // From c, the GoToSlideIndex action moves to index 1. From b, the empty scene name logs an
        // error and stays. Next reaches c, and Next from the last slide logs an out-of-range error
        // and stays. Back at index 0 stays on a.
        Run(controller.TriggerAction);
        Assert.Same(b, Shown(controller));
        Run(controller.TriggerAction);
        Assert.Contains(errors, e => e.Contains("sceneName is empty"));
        Run(controller.Next);
        Run(controller.Next);
        Assert.Same(c, Shown(controller));
        Assert.Contains(errors, e => e.Contains("target index is out of range"));
        Run(() => controller.GoToIndex(0));
        Assert.Same(a, Shown(controller));
        Run(controller.Back);
        Assert.Same(a, Shown(controller));

        // Loading is refused with an error until the scene is listed in the build, then succeeds.
        Run(controller.TriggerAction);
        Assert.Contains(errors, e => e.Contains("not in build settings"));
        Application.scenesInBuild.Add("Game");
        Run(controller.TriggerAction);
        Assert.Equal("Game", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void TextFadesInOnHoverAndOutOnExit()
    {
        var go = new GameObject("Label");
        var sprite = go.AddComponent<SpriteRenderer>();
        Add<Opacidadtexto>(go);
        var group = go.GetComponent<CanvasGroup>();
        Assert.Equal((0f, 0f), (group.alpha, sprite.color.a));

        // Five frames of 0.02 s reach alpha 0.6, a rate of 6 per second, so fifteen frames (0.3 s)
        // clamp at 1. The sprite's alpha must follow the CanvasGroup's, and the group itself was
        // added by the component.
        go.SendMessage("OnMouseEnter");
        Frames(5, 0.02f);
        Assert.Equal(0.6f, group.alpha, 4);
        Assert.Equal(0.6f, sprite.color.a, 4);
        Frames(10, 0.02f);
        Assert.Equal(1f, group.alpha);

        go.SendMessage("OnMouseExit");
        Frames(20, 0.02f);
        Assert.Equal((0f, 0f), (group.alpha, sprite.color.a));
    }

    [Fact]
    public void ButtonOpensOnHoverAndClosesOnExit()
    {
        var go = new GameObject("Button");
        var animator = go.AddComponent<Animator>();
        // At open, the animator is expected to sit paused in the Apertura state.
        Add<AperturaBoton>(go, ("openDuration", 0.5f), ("closeDuration", 0.25f));
        Assert.Equal(0f, animator.speed);
        Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName("Apertura"));

        go.SendMessage("OnMouseEnter");
        // Ten frames of 0.025 s are 0.25 s, half of openDuration, so normalizedTime is 0.5; twenty
        // more clamp at 1. Closing runs at twice the speed, so five frames (0.125 s) bring it back
        // to 0.5.
        Frames(10, 0.025f);
        Assert.Equal(0.5f, animator.GetCurrentAnimatorStateInfo(0).normalizedTime, 4);
        Frames(20, 0.025f);
        Assert.Equal(1f, animator.GetCurrentAnimatorStateInfo(0).normalizedTime);

        go.SendMessage("OnMouseExit");
        Frames(5, 0.025f);
        Assert.Equal(0.5f, animator.GetCurrentAnimatorStateInfo(0).normalizedTime, 4);
    }

    [Fact]
    public void SlotMarkerOutlinesOnlyRectTransforms()
    {
        // A 2 by 1 rect at x = 1 spans x 0 to 2 and y -0.5 to 0.5, drawn as four lines around its
        // corners; the Plain marker has no RectTransform, so only four lines are recorded in all.
        var slot = new GameObject("Slot");
        var rect = slot.AddComponent<RectTransform>();
        rect.sizeDelta = new Vector2(2f, 1f);
        rect.position = new Vector3(1f, 0f, 0f);
        Add<SlotMarker>(slot, ("gizmoColor", Color.magenta));
        Add<SlotMarker>("Plain");
        Frames(1);

        Assert.Equal(4, Gizmos.drawn.Count);
        Assert.All(Gizmos.drawn, s => Assert.Equal(("line", Color.magenta), (s.kind, s.color)));
        Vector3 bl = new Vector3(0f, -0.5f, 0f), tl = new Vector3(0f, 0.5f, 0f), tr = new Vector3(2f, 0.5f, 0f), br = new Vector3(2f, -0.5f, 0f);
        Assert.Equal(new[] { (bl, tl), (tl, tr), (tr, br), (br, bl) }, Gizmos.drawn.Select(s => (s.from, s.to)));
    }
}
