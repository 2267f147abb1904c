using System.Collections;
using UnityEngine;

#if UNITY_EDITOR
using System.IO;
using UnityEditor;
using UnityEditor.Animations;
#endif

public class ReproducirClipProp : MonoBehaviour
{
    [Header("Animator (recommended)")]
    [SerializeField] private Animator targetAnimator;

    [SerializeField] private string triggerName = "PlayAction";
    [SerializeField] private string stateName = "";
    [SerializeField] private bool useTrigger = true;
    [SerializeField] private AnimationClip animatorClip;

    [Header("Auto Setup (Editor)")]
    [SerializeField] private bool autoSetupController = true;
    [SerializeField] private string autoControllerFolder = "Assets/Generated/AutoControllers";

    [Header("Legacy Animation (only if needed)")]
    [SerializeField] private Animation legacyAnimation;
    [SerializeField] private AnimationClip legacyClip;

    [Header("Behavior")]
    [SerializeField] private bool playOnHover = true;
    [SerializeField] private bool playReverseOnExit = true;
    [SerializeField] private string reverseStateName = "";
    [SerializeField, Min(0.1f)] private float reverseSpeed = 1f;
    [SerializeField] private bool forceIdleOnStart = true;
    [SerializeField] private bool useClipSamplingForReverse = true;
    [SerializeField] private bool disableAnimatorDuringReverse = true;
    [SerializeField] private bool returnToIdleAfterReverse = true;
    [SerializeField] private bool useClipSamplingForForward = true;
    [SerializeField] private int startFrame = 0;
    [SerializeField] private int endFrame = 48;
    [SerializeField] private bool invertClipDirection = false;
    [SerializeField, Min(0.1f)] private float forwardSpeed = 1f;
    private bool isHovering;
    private bool hasPlayedThisHover;
    private bool hasEverPlayedForward;
    private bool hasStartedForward;
    private Coroutine reverseRoutine;
    private Coroutine forwardRoutine;
    private float forwardTime = -1f;
    private bool animatorWasEnabled;
    private GameObject sampleRoot;

    private void Awake()
    {
        if (targetAnimator == null)
        {
            targetAnimator = GetComponentInChildren<Animator>();
        }
        sampleRoot = targetAnimator != null ? targetAnimator.gameObject : gameObject;

        if (legacyAnimation == null)
        {
            legacyAnimation = GetComponentInChildren<Animation>();
        }

        if (legacyAnimation != null && legacyClip != null && legacyAnimation.GetClip(legacyClip.name) == null)
        {
            legacyAnimation.AddClip(legacyClip, legacyClip.name);
        }
    }

    private void Start()
    {
        if (forceIdleOnStart)
        {
            ForceIdleIfPossible();
        }
    }

    private void OnValidate()
    {
#if UNITY_EDITOR
        if (!autoSetupController || targetAnimator == null || animatorClip == null)
        {
            return;
        }

        EnsureAnimatorPlayback();
#endif
    }

    private void Update()
    {
    }

    private void OnMouseEnter()
    {
        isHovering = true;
        if (playOnHover && !hasPlayedThisHover)
        {
            PlayClip();
            hasPlayedThisHover = true;
        }
    }

    private void OnMouseExit()
    {
        isHovering = false;
        hasPlayedThisHover = false;

        if (playOnHover && playReverseOnExit && hasStartedForward)
        {
            PlayReverse();
        }
    }

    public void PlayClip()
    {
        StopReverseRoutine();
        StopForwardRoutine();

        if (useClipSamplingForForward && animatorClip != null)
        {
            float fps = Mathf.Max(1f, animatorClip.frameRate);
            float startTimeSeconds = Mathf.Clamp(startFrame / fps, 0f, animatorClip.length);
            animatorClip.SampleAnimation(sampleRoot, startTimeSeconds);
            hasStartedForward = true;
            StartForwardRoutine();
            return;
        }

        if (TryPlayLegacy())
        {
            return;
        }

        if (targetAnimator == null)
        {
            Debug.LogError("ReproducirClipProp: Animator not found on prop.");
            return;
        }

        if (targetAnimator.runtimeAnimatorController == null)
        {
            Debug.LogError("ReproducirClipProp: Animator has no Controller assigned.");
            return;
        }

        if (useTrigger)
        {
            targetAnimator.speed = 1f;
            targetAnimator.SetTrigger(triggerName);
            hasStartedForward = true;
            return;
        }

        if (string.IsNullOrWhiteSpace(stateName))
        {
            Debug.LogError("ReproducirClipProp: stateName is empty. Assign the State name.");
            return;
        }

        int hash = Animator.StringToHash(stateName);
        if (!targetAnimator.HasState(0, hash))
        {
            Debug.LogError("ReproducirClipProp: State not found on layer 0: " + stateName);
            return;
        }

        targetAnimator.speed = 1f;
        targetAnimator.Play(stateName, 0, 0f);
        hasStartedForward = true;
    }

    public void PlayReverse()
    {
        if (TryPlayLegacyReverse())
        {
            return;
        }

        if (useClipSamplingForReverse && animatorClip != null)
        {
            StartReverseRoutine();
            return;
        }

        if (targetAnimator == null)
        {
            Debug.LogError("ReproducirClipProp: Animator not found on prop.");
            return;
        }

        string reverseName = string.IsNullOrWhiteSpace(reverseStateName) ? stateName : reverseStateName;
        if (string.IsNullOrWhiteSpace(reverseName))
        {
            Debug.LogError("ReproducirClipProp: reverseStateName/stateName is empty.");
            return;
        }

        int hash = Animator.StringToHash(reverseName);
        if (!targetAnimator.HasState(0, hash))
        {
            Debug.LogError("ReproducirClipProp: Reverse state not found on layer 0: " + reverseName);
            return;
        }

        targetAnimator.speed = 1f;
        targetAnimator.Play(reverseName, 0, 0f);
    }

    private bool TryPlayLegacy()
    {
        if (legacyAnimation == null || legacyClip == null)
        {
            return false;
        }

        legacyAnimation.Play(legacyClip.name);
        hasStartedForward = true;
        return true;
    }

    private bool TryPlayLegacyReverse()
    {
        if (legacyAnimation == null || legacyClip == null)
        {
            return false;
        }

        AnimationState state = legacyAnimation[legacyClip.name];
        if (state == null)
        {
            return false;
        }

        state.speed = -Mathf.Abs(reverseSpeed);
        state.time = state.length;
        legacyAnimation.Play(legacyClip.name);
        return true;
    }

    private void ForceIdleIfPossible()
    {
        if (targetAnimator == null)
        {
            return;
        }

        int hash = Animator.StringToHash("Idle");
        if (!targetAnimator.HasState(0, hash))
        {
            return;
        }

        targetAnimator.speed = 1f;
        targetAnimator.Play("Idle", 0, 0f);
    }

    private void StartReverseRoutine()
    {
        StopReverseRoutine();
        StopForwardRoutine();
        reverseRoutine = StartCoroutine(PlayReverseBySampling());
    }

    private void StopReverseRoutine()
    {
        if (reverseRoutine == null)
        {
            return;
        }

        StopCoroutine(reverseRoutine);
        reverseRoutine = null;

        if (targetAnimator != null && disableAnimatorDuringReverse)
        {
            targetAnimator.enabled = animatorWasEnabled;
        }
    }

    private void StartForwardRoutine()
    {
        StopForwardRoutine();
        forwardRoutine = StartCoroutine(PlayForwardBySampling());
    }

    private void StopForwardRoutine()
    {
        if (forwardRoutine == null)
        {
            return;
        }

        StopCoroutine(forwardRoutine);
        forwardRoutine = null;

        if (targetAnimator != null && disableAnimatorDuringReverse)
        {
            targetAnimator.enabled = animatorWasEnabled;
        }
    }

    private IEnumerator PlayReverseBySampling()
    {
        if (targetAnimator != null && disableAnimatorDuringReverse)
        {
            animatorWasEnabled = targetAnimator.enabled;
            targetAnimator.enabled = false;
        }

        float fps = Mathf.Max(1f, animatorClip.frameRate);
        float startTime = Mathf.Clamp(startFrame / fps, 0f, animatorClip.length);
        float endTime = Mathf.Clamp(endFrame / fps, 0f, animatorClip.length);
        // Runs back from where an interrupted forward sampling stood, else from the end.
        float t = forwardTime >= 0f ? forwardTime : endTime;
        forwardTime = -1f;
        float targetTime = startTime;
        float speed = Mathf.Max(0.001f, reverseSpeed);

        animatorClip.SampleAnimation(sampleRoot, MapTime(t, startTime, endTime));

        while (t > targetTime)
        {
            if (isHovering)
            {
                break;
            }

            t = Mathf.Max(targetTime, t - Time.deltaTime * speed);
            animatorClip.SampleAnimation(sampleRoot, MapTime(t, startTime, endTime));
            yield return null;
        }

        animatorClip.SampleAnimation(sampleRoot, MapTime(targetTime, startTime, endTime));

        if (targetAnimator != null && disableAnimatorDuringReverse)
        {
            targetAnimator.enabled = animatorWasEnabled;
        }

        if (returnToIdleAfterReverse)
        {
            ForceIdleIfPossible();
        }

        reverseRoutine = null;
    }

    private IEnumerator PlayForwardBySampling()
    {
        if (targetAnimator != null && disableAnimatorDuringReverse)
        {
            animatorWasEnabled = targetAnimator.enabled;
            targetAnimator.enabled = false;
        }

        float fps = Mathf.Max(1f, animatorClip.frameRate);
        float startTime = Mathf.Clamp(startFrame / fps, 0f, animatorClip.length);
        float endTime = Mathf.Clamp(endFrame / fps, 0f, animatorClip.length);
        float t = startTime;
        float targetTime = endTime;
        float speed = Mathf.Max(0.001f, forwardSpeed);

        animatorClip.SampleAnimation(sampleRoot, MapTime(t, startTime, endTime));

        bool completed = true;
        while (t < targetTime)
        {
            if (!isHovering)
            {
                completed = false;
                break;
            }

            t = Mathf.Min(targetTime, t + Time.deltaTime * speed);
            forwardTime = t;
            animatorClip.SampleAnimation(sampleRoot, MapTime(t, startTime, endTime));
            yield return null;
        }

        if (completed)
        {
            animatorClip.SampleAnimation(sampleRoot, MapTime(targetTime, startTime, endTime));
            hasEverPlayedForward = true;
        }

        if (targetAnimator != null && disableAnimatorDuringReverse)
        {
            targetAnimator.enabled = animatorWasEnabled;
        }

        forwardRoutine = null;
    }

    private float MapTime(float t, float startTime, float endTime)
    {
        if (!invertClipDirection)
        {
            return t;
        }

        float normalized = Mathf.InverseLerp(startTime, endTime, t);
        return Mathf.Lerp(endTime, startTime, normalized);
    }

#if UNITY_EDITOR
    private void EnsureAnimatorPlayback()
    {
        if (targetAnimator == null || animatorClip == null)
        {
            return;
        }

        var controller = targetAnimator.runtimeAnimatorController as AnimatorController;
        if (controller == null)
        {
            var animators = GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                if (animators[i].runtimeAnimatorController is AnimatorController shared)
                {
                    controller = shared;
                    targetAnimator = animators[i];
                    break;
                }
            }
        }

        if (controller == null && autoSetupController)
        {
            controller = CreateAnimatorController();
            targetAnimator.runtimeAnimatorController = controller;
        }

        EnsureClipState(controller, animatorClip);
    }

    private AnimatorController CreateAnimatorController()
    {
        string folder = string.IsNullOrWhiteSpace(autoControllerFolder)
            ? "Assets/Generated/AutoControllers"
            : autoControllerFolder;

        folder = folder.Replace("\\", "/").Trim();
        if (!folder.StartsWith("Assets/"))
        {
            int idx = folder.IndexOf("/Assets/");
            if (idx >= 0)
            {
                folder = folder.Substring(idx + 1);
            }
            else
            {
                folder = "Assets/Generated/AutoControllers";
            }
        }

        if (!AssetDatabase.IsValidFolder(folder))
        {
            string parent = "Assets";
            foreach (string part in folder.Substring("Assets/".Length).Split(new[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                if (!AssetDatabase.IsValidFolder(parent + "/" + part))
                {
                    AssetDatabase.CreateFolder(parent, part);
                }
                parent += "/" + part;
            }
        }

        string safeName = gameObject.name;
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            safeName = safeName.Replace(c, '_');
        }

        string path = AssetDatabase.GenerateUniqueAssetPath($"{folder}/{safeName}_Controller.controller");
        return AnimatorController.CreateAnimatorControllerAtPath(path);
    }

    private void EnsureClipState(AnimatorController controller, AnimationClip clip)
    {
        if (controller == null || clip == null)
        {
            return;
        }

        var stateMachine = controller.layers[0].stateMachine;
        AnimatorState target = null;

        var states = stateMachine.states;
        for (int i = 0; i < states.Length; i++)
        {
            if (states[i].state.motion == clip)
            {
                target = states[i].state;
                break;
            }
        }

        if (target == null)
        {
            target = stateMachine.AddState(clip.name);
            target.motion = clip;
        }

        stateMachine.defaultState = target;
        EditorUtility.SetDirty(controller);
        EditorUtility.SetDirty(targetAnimator);
    }
#endif
}
