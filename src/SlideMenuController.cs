/*
 * Runs a click-driven slide show on a UI Image, with a full-screen overlay faded to hide each
 * change. A click fades the overlay to opaque, performs the current slide's own action (advance,
 * jump to a stored index, or load a scene), swaps the sprite and fades back. Next, Back and
 * GoToIndex use a separate coroutine that fades and jumps to any requested index. Both paths share
 * the isTransitioning flag, so requests that arrive mid-transition are dropped. Start must run
 * Initialize first so that currentIndex is in range.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class SlideMenuController : MonoBehaviour, IPointerClickHandler
{
    [Header("References")]
    [SerializeField] private Image slideImage;
    [SerializeField] private Image fadeOverlay;

    [Header("Slides")]
    [SerializeField] private List<Slide> slides = new List<Slide>();
    /// <summary>
    /// Initialize clamps this value, so 5 with three slides becomes 2 and a warning is logged.
    /// </summary>
    [SerializeField] private int startIndex = 0;
    /// <summary>
    /// Seconds of unscaled time, so fades still run when Time.timeScale is 0; zero or less makes
    /// the alpha jump to its end value.
    /// </summary>
    [SerializeField] private float fadeDuration = 0.35f;

    private int currentIndex;
    /// <summary>
    /// Stays true from the start of the fade-out until the fade-in ends; requests made meanwhile
    /// are ignored, not queued.
    /// </summary>
    private bool isTransitioning;

    private void Awake()
    {
        if (slideImage == null)
        {
            // Falls back to an Image on this same GameObject.
            slideImage = GetComponent<Image>();
        }
    }

    private void Start()
    {
        Initialize();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        TriggerAction();
    }

    public void TriggerAction()
    {
        if (isTransitioning)
        {
            return;
        }

        if (slides == null || slides.Count == 0)
        {
            Debug.LogError("SlideMenuController: no slides configured.", this);
            return;
        }

        // The action comes from the slide shown at the moment of the click.
        StartCoroutine(TransitionFromSlide(currentIndex));
    }

    public void Next()
    {
        // No bounds check here: on the last slide this still fades out and back in, logging an
        // out-of-range error in between.
        RequestIndexChange(currentIndex + 1);
    }

    public void Back()
    {
        // At index 0 this requests -1, which fades, logs an error and keeps the current slide.
        RequestIndexChange(currentIndex - 1);
    }

    public void GoToIndex(int index)
    {
        RequestIndexChange(index);
    }

    private void Initialize()
    {
        if (slides == null || slides.Count == 0)
        {
            Debug.LogError("SlideMenuController: no slides configured.", this);
            return;
        }

        currentIndex = Mathf.Clamp(startIndex, 0, slides.Count - 1);
        if (currentIndex != startIndex)
        {
            Debug.LogWarning("SlideMenuController: startIndex clamped to valid range.", this);
        }

        ApplySlide(currentIndex);
        // The overlay starts fully transparent, whatever its alpha is in the scene.
        SetOverlayAlpha(0f);
    }

    private void RequestIndexChange(int targetIndex)
    {
        if (isTransitioning)
        {
            return;
        }

        if (slides == null || slides.Count == 0)
        {
            Debug.LogError("SlideMenuController: no slides configured.", this);
            return;
        }

        StartCoroutine(TransitionToIndex(targetIndex));
    }

    private IEnumerator TransitionFromSlide(int slideIndex)
    {
        isTransitioning = true;

        // Fading out first means the sprite swap below happens while the overlay is opaque.
        yield return Fade(0f, 1f);

        Slide slide = slides[slideIndex];
        // Defaults keep the current slide, so every error case still fades back in and clears the
        // flag.
        int nextIndex = currentIndex;
        bool shouldApplyIndex = false;

        switch (slide.actionType)
        {
            case ActionType.NextSlide:
                // NextSlide on the last slide does not wrap around; it logs and stays put.
                if (slideIndex + 1 < slides.Count)
                {
                    nextIndex = slideIndex + 1;
                    shouldApplyIndex = true;
                }
                else
                {
                    Debug.LogError("SlideMenuController: NextSlide is out of range.", this);
                }
                break;
            case ActionType.GoToSlideIndex:
                if (IsValidIndex(slide.targetIndex))
                {
                    nextIndex = slide.targetIndex;
                    shouldApplyIndex = true;
                }
                else
                {
                    Debug.LogError("SlideMenuController: targetIndex is out of range.", this);
                }
                break;
            case ActionType.LoadScene:
                if (string.IsNullOrWhiteSpace(slide.sceneName))
                {
                    Debug.LogError("SlideMenuController: sceneName is empty for LoadScene.", this);
                }
                else if (!Application.CanStreamedLevelBeLoaded(slide.sceneName))
                {
                    Debug.LogError("SlideMenuController: sceneName is not in build settings.", this);
                }
                else
                {
                    // The scene loads behind the opaque overlay; yield break ends the coroutine
                    // with no fade-in and without clearing isTransitioning.
                    SceneManager.LoadScene(slide.sceneName);
                    yield break;
                }
                break;
        }

        // Reapplying the same index is skipped, so the sprite is not reassigned.
        if (shouldApplyIndex && nextIndex != currentIndex)
        {
            currentIndex = nextIndex;
            ApplySlide(currentIndex);
        }

        yield return Fade(1f, 0f);

        isTransitioning = false;
    }

    private IEnumerator TransitionToIndex(int targetIndex)
    {
        isTransitioning = true;

        yield return Fade(0f, 1f);

        if (IsValidIndex(targetIndex))
        {
            if (targetIndex != currentIndex)
            {
                currentIndex = targetIndex;
                ApplySlide(currentIndex);
            }
        }
        else
        {
            Debug.LogError("SlideMenuController: target index is out of range.", this);
        }

        yield return Fade(1f, 0f);

        isTransitioning = false;
    }

    private IEnumerator Fade(float from, float to)
    {
        if (fadeOverlay == null)
        {
            Debug.LogError("SlideMenuController: FadeOverlay reference missing.", this);
            SetOverlayAlpha(to);
            yield break;
        }

        if (fadeDuration <= 0f)
        {
            SetOverlayAlpha(to);
            yield break;
        }

        float elapsed = 0f;
        SetOverlayAlpha(from);

        while (elapsed < fadeDuration)
        {
            // With a 0.35 s duration and 0.1 s frames, elapsed goes 0.1, 0.2, 0.3, 0.4 and t goes
            // about 0.29, 0.57, 0.86, then clamps to 1.
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / fadeDuration);
            SetOverlayAlpha(Mathf.Lerp(from, to, t));
            yield return null;
        }

        // Sets the exact target alpha even when the loop never ran.
        SetOverlayAlpha(to);
    }

    private void ApplySlide(int index)
    {
        if (slideImage == null)
        {
            Debug.LogError("SlideMenuController: SlideImage reference missing.", this);
            return;
        }

        // Callers pass either a clamped index or one that IsValidIndex has checked.
        Slide slide = slides[index];
        if (slide == null)
        {
            Debug.LogError("SlideMenuController: Slide data is null.", this);
            return;
        }

        if (slide.sprite == null)
        {
            Debug.LogError("SlideMenuController: Slide sprite is missing.", this);
        }

        // Assigned even when null, which clears the Image's sprite.
        slideImage.sprite = slide.sprite;
    }

    private void SetOverlayAlpha(float alpha)
    {
        if (fadeOverlay == null)
        {
            return;
        }

        Color color = fadeOverlay.color;
        // Only alpha changes; the overlay's RGB stays as set in the scene.
        color.a = Mathf.Clamp01(alpha);
        fadeOverlay.color = color;
    }

    private bool IsValidIndex(int index)
    {
        return index >= 0 && slides != null && index < slides.Count;
    }

    [Serializable]
    public class Slide
    {
        /// <summary>
        /// sceneName is read only for LoadScene and targetIndex only for GoToSlideIndex.
        /// </summary>
        public Sprite sprite;
        public ActionType actionType = ActionType.NextSlide;
        public string sceneName;
        public int targetIndex;
    }

    public enum ActionType
    {
        NextSlide,
        LoadScene,
        GoToSlideIndex
    }
}
