/*
 * Builds a menu screen under this object at startup: it finds or creates a screen-space overlay
 * canvas, a stretched background, optional overlay images and text, and menu music. Awake runs
 * these steps in a fixed order, because each later step needs the canvas and the background rect
 * that the earlier steps stored in fields. The background shows one source only, chosen in this
 * order: video, sprite, texture, then a flat color. After an optional delay counted from OnEnable,
 * Update watches for a mouse click or touch and loads the named scene. A video background plays
 * once and then holds its last frame.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public class Menu : MonoBehaviour
{
    /// <summary>
    /// These canvas settings are used only when a new canvas is created; an existing child canvas
    /// is kept as it is.
    /// </summary>
    [Header("Auto Canvas")]
    [SerializeField] private bool createCanvasOnAwake = true;
    [SerializeField] private int sortingOrder = 0;
    [SerializeField] private string canvasName = "MenuCanvas";
    [SerializeField] private Vector2 referenceResolution = new Vector2(1920f, 1080f);
    [SerializeField, Range(0f, 1f)] private float matchWidthOrHeight = 0.5f;

    [Header("Background")]
    [SerializeField] private string backgroundName = "Background";
    [SerializeField] private Sprite backgroundSprite;
    [SerializeField] private Texture backgroundTexture;
    /// <summary>
    /// When set, this wins over the sprite and the texture, and it is drawn through a RawImage that
    /// shows the video player's target texture.
    /// </summary>
    [SerializeField] private VideoClip backgroundVideo;
    /// <summary>
    /// If left empty, a texture the size of the screen is created at setup and released in
    /// OnDestroy.
    /// </summary>
    [SerializeField] private RenderTexture videoRenderTexture;
    [SerializeField] private Color fallbackColor = Color.black;
    [SerializeField] private bool preserveAspect = true;
    [SerializeField] private bool playVideoOnAwake = true;
    [SerializeField] private bool enableVideoAudio = false;
    /// <summary>
    /// Has effect only when enableVideoAudio is on. With the default true, the tracks are enabled
    /// but silent.
    /// </summary>
    [SerializeField] private bool muteVideoAudio = true;
    [SerializeField, Range(0f, 1f)] private float videoAudioVolume = 1f;

    [Header("Overlay Images")]
    [SerializeField] private bool enableOverlayImages = false;
    /// <summary>
    /// Entries are matched to existing canvas children by name, so two entries with the same name
    /// configure the same object, and the later entry wins.
    /// </summary>
    [SerializeField] private OverlayImage[] overlayImages;

    [System.Serializable]
    private class OverlayImage
    {
        public Sprite sprite;
        public string name = "Overlay";
        public bool enabled = true;
        public Color color = Color.white;
        public bool preserveAspect = true;
        /// <summary>
        /// SetNativeSize runs after sizeDelta is applied, so with a sprite set, this overrides
        /// sizeDelta.
        /// </summary>
        public bool useNativeSize = true;
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition = Vector2.zero;
        public Vector2 sizeDelta = new Vector2(200f, 200f);
    }

    [Header("Menu Music")]
    [SerializeField] private AudioClip menuMusic;
    [SerializeField, Range(0f, 1f)] private float musicVolume = 0.7f;
    [SerializeField] private bool loopMusic = true;
    [SerializeField] private bool playMusicOnAwake = true;

    [Header("Menu Text")]
    [SerializeField] private bool enableMenuText = false;
    [SerializeField] private string menuTextName = "MenuText";
    [SerializeField, TextArea(1, 5)] private string menuText = "Presiona para continuar";
    [SerializeField] private int menuTextFontSize = 48;
    [SerializeField] private Color menuTextColor = Color.white;
    [SerializeField] private TextAnchor menuTextAlignment = TextAnchor.LowerCenter;
    [SerializeField] private Font menuTextFont;
    /// <summary>
    /// When true, the four anchor and offset values below are ignored.
    /// </summary>
    [SerializeField] private bool menuTextUseFullScreenRect = true;
    [SerializeField] private Vector2 menuTextAnchorMin = new Vector2(0f, 0f);
    [SerializeField] private Vector2 menuTextAnchorMax = new Vector2(1f, 0.25f);
    [SerializeField] private Vector2 menuTextOffsetMin = Vector2.zero;
    [SerializeField] private Vector2 menuTextOffsetMax = Vector2.zero;

    [Header("Auto Continue")]
    [SerializeField] private bool enableAutoContinue = true;
    /// <summary>
    /// Counted from OnEnable. A value of zero or less enables clicks at once.
    /// </summary>
    [SerializeField] private float secondsBeforeClickEnabled = 5f;
    [SerializeField] private bool allowAnyMouseButton = true;
    /// <summary>
    /// When empty or whitespace, clicks are detected but nothing is loaded.
    /// </summary>
    [SerializeField] private string targetSceneName = "";

    private Canvas menuCanvas;
    private RectTransform backgroundRect;
    private VideoPlayer videoPlayer;
    private AudioSource musicSource;
    /// <summary>
    /// Non-null only when this component created the video target itself; OnDestroy uses this to
    /// tell owned textures from assigned ones.
    /// </summary>
    private RenderTexture runtimeRenderTexture;
    private Text menuTextComponent;
    /// <summary>
    /// Reset in OnEnable, so disabling and re-enabling the object restarts the full wait.
    /// </summary>
    private float timer;
    private bool clickEnabled;

    private void Awake()
    {
        // With this off nothing is built, but Update still handles the delay and clicks.
        if (!createCanvasOnAwake)
        {
            return;
        }

        // The order matters: every later step returns early without a canvas, and the overlays are
        // placed relative to the background's sibling index.
        EnsureCanvas();
        EnsureBackground();
        ApplyBackground();
        EnsureOverlayImages();
        EnsureMenuText();
        SetupMusic();
    }

    private void OnEnable()
    {
        timer = 0f;
        // For example, with a delay of 5, clicks start to count once the timer reaches 5. With
        // auto continue off this is true, but Update returns before using it.
        clickEnabled = !enableAutoContinue || secondsBeforeClickEnabled <= 0f;
    }

    private void OnDestroy()
    {
        // Only the texture this component created is released, and only once the menu is gone, as
        // the video keeps drawing into it; an assigned videoRenderTexture is left alone.
        if (runtimeRenderTexture != null)
        {
            runtimeRenderTexture.Release();
            Destroy(runtimeRenderTexture);
            runtimeRenderTexture = null;
        }
    }

    private void Update()
    {
        if (!enableAutoContinue)
        {
            return;
        }

        if (!clickEnabled)
        {
            // This uses scaled time, so the delay stretches with Time.timeScale and does not
            // advance while the scale is zero.
            timer += Time.deltaTime;
            if (timer >= secondsBeforeClickEnabled)
            {
                clickEnabled = true;
            }
        }

        // This is checked in the same frame the delay ends, so a click in that frame already
        // counts.
        if (clickEnabled && IsAnyPointerClick())
        {
            TryLoadTargetScene();
        }
    }

    private void EnsureCanvas()
    {
        // Passing true includes inactive children, so a disabled canvas is reused rather than
        // duplicated.
        menuCanvas = GetComponentInChildren<Canvas>(true);
        if (menuCanvas != null)
        {
            return;
        }

        var canvasGo = new GameObject(canvasName);
        canvasGo.transform.SetParent(transform, false);

        menuCanvas = canvasGo.AddComponent<Canvas>();
        menuCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        menuCanvas.sortingOrder = sortingOrder;

        var scaler = canvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = referenceResolution;
        scaler.matchWidthOrHeight = matchWidthOrHeight;

        canvasGo.AddComponent<GraphicRaycaster>();
    }

    private void EnsureBackground()
    {
        if (menuCanvas == null)
        {
            return;
        }

        // Find with a plain name searches only the direct children of the canvas.
        var existing = menuCanvas.transform.Find(backgroundName);
        if (existing != null)
        {
            // A reused object keeps its own layout; only a newly created one is stretched below.
            backgroundRect = existing.GetComponent<RectTransform>();
            return;
        }

        var backgroundGo = new GameObject(backgroundName);
        backgroundGo.transform.SetParent(menuCanvas.transform, false);

        backgroundRect = backgroundGo.AddComponent<RectTransform>();
        // Anchors at 0 and 1 with zero offsets make the rect fill the whole canvas at any
        // resolution.
        backgroundRect.anchorMin = Vector2.zero;
        backgroundRect.anchorMax = Vector2.one;
        backgroundRect.offsetMin = Vector2.zero;
        backgroundRect.offsetMax = Vector2.zero;
    }

    private void EnsureMenuText()
    {
        if (!enableMenuText || menuCanvas == null)
        {
            return;
        }

        var existing = menuCanvas.transform.Find(menuTextName);
        if (existing != null)
        {
            // If the found child has no Text, the field stays null, and a second child with the
            // same name is created below.
            menuTextComponent = existing.GetComponent<Text>();
        }

        RectTransform rect;
        if (menuTextComponent == null)
        {
            var textGo = new GameObject(menuTextName);
            textGo.transform.SetParent(menuCanvas.transform, false);
            rect = textGo.AddComponent<RectTransform>();
            menuTextComponent = textGo.AddComponent<Text>();
        }
        else
        {
            rect = menuTextComponent.GetComponent<RectTransform>();
        }

        if (rect != null)
        {
            if (menuTextUseFullScreenRect)
            {
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
            }
            else
            {
                rect.anchorMin = menuTextAnchorMin;
                rect.anchorMax = menuTextAnchorMax;
                rect.offsetMin = menuTextOffsetMin;
                rect.offsetMax = menuTextOffsetMax;
            }
        }

        menuTextComponent.text = menuText;
        menuTextComponent.color = menuTextColor;
        menuTextComponent.alignment = menuTextAlignment;
        menuTextComponent.fontSize = menuTextFontSize;
        // The text never takes UI raycasts; clicks are read from Input in Update either way.
        menuTextComponent.raycastTarget = false;
        if (menuTextFont != null)
        {
            menuTextComponent.font = menuTextFont;
        }
        else if (menuTextComponent.font == null)
        {
            // The built-in font is used only when no font is assigned and the component has none
            // of its own.
            menuTextComponent.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }
    }

    private void ApplyBackground()
    {
        if (backgroundRect == null)
        {
            return;
        }

        // The first source that is set wins, and every branch swaps in the matching Graphic type,
        // so only one kind stays on the background.
        if (backgroundVideo != null)
        {
            SetupVideoBackground();
            return;
        }

        if (backgroundSprite != null)
        {
            SetupSpriteBackground();
            return;
        }

        if (backgroundTexture != null)
        {
            SetupTextureBackground();
            return;
        }

        SetupColorBackground();
    }

    private void EnsureOverlayImages()
    {
        if (!enableOverlayImages || menuCanvas == null || overlayImages == null || overlayImages.Length == 0)
        {
            return;
        }

        // This is -1 when there is no background, which switches the placement below to append
        // mode.
        int baseIndex = backgroundRect != null ? backgroundRect.GetSiblingIndex() : -1;
        int inserted = 0;

        for (int i = 0; i < overlayImages.Length; i++)
        {
            var data = overlayImages[i];
            if (data == null || !data.enabled)
            {
                continue;
            }

            // Entries with a blank name all fall back to the same name, so they share one object.
            string name = string.IsNullOrWhiteSpace(data.name) ? "Overlay" : data.name;
            var existing = menuCanvas.transform.Find(name);
            RectTransform rect;
            Image image;

            if (existing != null)
            {
                rect = existing.GetComponent<RectTransform>();
                image = existing.GetComponent<Image>();
            }
            else
            {
                var go = new GameObject(name);
                go.transform.SetParent(menuCanvas.transform, false);
                rect = go.AddComponent<RectTransform>();
                image = go.AddComponent<Image>();
            }

            rect.anchorMin = data.anchorMin;
            rect.anchorMax = data.anchorMax;
            rect.pivot = data.pivot;
            rect.anchoredPosition = data.anchoredPosition;
            rect.sizeDelta = data.sizeDelta;

            if (image != null)
            {
                image.sprite = data.sprite;
                image.color = data.color;
                image.preserveAspect = data.preserveAspect;
                image.raycastTarget = false;
                if (data.useNativeSize && data.sprite != null)
                {
                    image.SetNativeSize();
                }
            }

            if (baseIndex >= 0)
            {
                // Example: with the background at index 0, three enabled entries go to indices 1,
                // 2 and 3 in array order. Skipped entries do not raise inserted, so no gaps are
                // left.
                rect.SetSiblingIndex(baseIndex + 1 + inserted);
            }
            else
            {
                // Without a background, each overlay is moved to the end in array order.
                rect.SetAsLastSibling();
            }

            inserted++;
        }
    }

    private void SetupVideoBackground()
    {
        var image = backgroundRect.GetComponent<Image>();
        if (image != null)
        {
            // Image and RawImage are both Graphic components and cannot share one object, so the
            // other kind is removed first, at once, as Destroy waits for the end of the frame.
            DestroyImmediate(image);
        }

        var rawImage = backgroundRect.GetComponent<RawImage>();
        if (rawImage == null)
        {
            rawImage = backgroundRect.gameObject.AddComponent<RawImage>();
        }

        videoPlayer = backgroundRect.GetComponent<VideoPlayer>();
        if (videoPlayer == null)
        {
            videoPlayer = backgroundRect.gameObject.AddComponent<VideoPlayer>();
        }

        var target = videoRenderTexture;
        if (target == null)
        {
            runtimeRenderTexture = new RenderTexture(Screen.width, Screen.height, 0);
            target = runtimeRenderTexture;
        }

        rawImage.texture = target;
        // A white tint leaves the texture's colors unchanged.
        rawImage.color = Color.white;

        videoPlayer.renderMode = VideoRenderMode.RenderTexture;
        videoPlayer.targetTexture = target;
        videoPlayer.clip = backgroundVideo;
        // Looping is off so that loopPointReached fires at the end, where the handler freezes the
        // last frame instead of restarting.
        videoPlayer.isLooping = false;
        videoPlayer.playOnAwake = playVideoOnAwake;
        // This runs after videoPlayer is assigned, because the method returns early while the
        // field is null.
        ApplyVideoAudioSettings();

        // Removing the handler before adding it keeps a repeated setup from subscribing it twice.
        videoPlayer.loopPointReached -= OnVideoLoopPointReached;
        videoPlayer.loopPointReached += OnVideoLoopPointReached;

        // The Application.isPlaying check keeps Play from being called when not in play mode.
        if (playVideoOnAwake && Application.isPlaying)
        {
            videoPlayer.Play();
        }
    }

    private void SetupMusic()
    {
        if (menuMusic == null)
        {
            return;
        }

        // An AudioSource already on this object is reused and its settings are overwritten.
        musicSource = GetComponent<AudioSource>();
        if (musicSource == null)
        {
            musicSource = gameObject.AddComponent<AudioSource>();
        }

        musicSource.clip = menuMusic;
        musicSource.loop = loopMusic;
        musicSource.volume = musicVolume;
        musicSource.playOnAwake = playMusicOnAwake;

        if (playMusicOnAwake && Application.isPlaying)
        {
            musicSource.Play();
        }
    }

    private void SetupSpriteBackground()
    {
        var rawImage = backgroundRect.GetComponent<RawImage>();
        if (rawImage != null)
        {
            // This is the same Graphic swap as in SetupVideoBackground, in the other direction.
            DestroyImmediate(rawImage);
        }

        var image = backgroundRect.GetComponent<Image>();
        if (image == null)
        {
            image = backgroundRect.gameObject.AddComponent<Image>();
        }

        image.sprite = backgroundSprite;
        image.color = Color.white;
        image.preserveAspect = preserveAspect;
    }

    private void SetupTextureBackground()
    {
        var image = backgroundRect.GetComponent<Image>();
        if (image != null)
        {
            DestroyImmediate(image);
        }

        var rawImage = backgroundRect.GetComponent<RawImage>();
        if (rawImage == null)
        {
            rawImage = backgroundRect.gameObject.AddComponent<RawImage>();
        }

        rawImage.texture = backgroundTexture;
        rawImage.color = Color.white;
    }

    private void SetupColorBackground()
    {
        var rawImage = backgroundRect.GetComponent<RawImage>();
        if (rawImage != null)
        {
            DestroyImmediate(rawImage);
        }

        var image = backgroundRect.GetComponent<Image>();
        if (image == null)
        {
            image = backgroundRect.gameObject.AddComponent<Image>();
        }

        // With no sprite, the Image draws a solid rectangle in fallbackColor.
        image.sprite = null;
        image.color = fallbackColor;
    }

    private bool IsAnyPointerClick()
    {
        // When allowAnyMouseButton is false, only the left button (0) counts; otherwise buttons 0,
        // 1 and 2 count.
        if (allowAnyMouseButton ? (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)) : Input.GetMouseButtonDown(0))
        {
            return true;
        }

        if (Input.touchCount > 0)
        {
            // Only the first touch is checked, and only in the frame it begins, so a held finger
            // does not trigger again.
            return Input.GetTouch(0).phase == TouchPhase.Began;
        }

        return false;
    }

    private void TryLoadTargetScene()
    {
        if (string.IsNullOrWhiteSpace(targetSceneName))
        {
            return;
        }

        // Loads by name, replacing the current scene; the scene must be in the build's scene list.
        UnityEngine.SceneManagement.SceneManager.LoadScene(targetSceneName);
    }

    private void OnVideoLoopPointReached(VideoPlayer source)
    {
        if (source == null)
        {
            return;
        }

        // Example: a clip of 300 frames seeks to frame 299. A frameCount of 0 skips the seek and
        // only pauses.
        if (source.frameCount > 0)
        {
            source.frame = (long)source.frameCount - 1;
        }

        // Pausing rather than stopping keeps the last frame in the render texture.
        source.Pause();
    }

    private void ApplyVideoAudioSettings()
    {
        if (videoPlayer == null)
        {
            return;
        }

        int trackCount = backgroundVideo != null ? backgroundVideo.audioTrackCount : 0;
        // Example: a clip with 2 audio tracks gives a count of 2, and tracks 0 and 1 are
        // configured by the loops below.
        videoPlayer.controlledAudioTrackCount = (ushort)trackCount;

        if (!enableVideoAudio)
        {
            // With audio off, output is set to None and every track is disabled.
            videoPlayer.audioOutputMode = VideoAudioOutputMode.None;
            for (ushort i = 0; i < trackCount; i++)
            {
                videoPlayer.EnableAudioTrack(i, false);
            }
            return;
        }

        videoPlayer.audioOutputMode = VideoAudioOutputMode.Direct;
        for (ushort i = 0; i < trackCount; i++)
        {
            videoPlayer.EnableAudioTrack(i, true);
            // Mute and volume are set per track, so each track ends up with the same values.
            videoPlayer.SetDirectAudioMute(i, muteVideoAudio);
            videoPlayer.SetDirectAudioVolume(i, videoAudioVolume);
        }
    }
}
