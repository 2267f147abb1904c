using UnityEngine;

/// <summary>
/// Changes the _EmissionColor of a material to turn a light-emitting surface on or off.
/// Works with any material that reads the standard "_EmissionColor" property.
///
/// The final value is computed as
///   emissionColor * intensity
/// so the color picker stays in 0-1 range while intensity can push it over 1 to
/// produce a stronger glow.
///
/// ON  = the value set here (color * intensity).
/// OFF = black — no emission, so the material stops glowing.
/// Optionally enables the _EMISSION shader keyword when the material itself is edited
/// (not when a MaterialPropertyBlock is used).
///
/// Attach this to the GameObject with the renderer whose light you want to control
/// (e.g. a mask / panel / sign with an emissive material).
/// </summary>
public class ManejoEmissionLuces : MonoBehaviour
{
    // Shader property IDs cached for speed.
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    /// <summary>
    /// If left empty, Awake falls back to the Renderer on this GameObject; with none, ApplyEmission
    /// does nothing.
    /// </summary>
    [Header("Target")]
    [SerializeField] private Renderer targetRenderer;
    /// <summary>
    /// Sub-material slot; when editing materials directly, an out-of-range index skips the update.
    /// </summary>
    [SerializeField] private int materialIndex = 0;

    [Header("Emission")]
    [SerializeField] private Color emissionColor = Color.white;
    [SerializeField, Min(0f)] private float intensity = 1f;       // multiplier on top of the color

    [Header("Update")]
    [SerializeField] private bool updateEveryFrame = false;

    [SerializeField] private bool enableEmissionKeyword = true;

    [Header("Glitch Animation")]
    [SerializeField] private bool glitchEnabled = true;

    [SerializeField, Min(0f)] private float glitchMaxIntensity = 4f;
    [SerializeField, Min(0.01f)] private float glitchMinInterval = 0.02f;
    [SerializeField, Min(0.01f)] private float glitchMaxInterval = 0.15f;
    [SerializeField, Range(0f, 1f)] private float glitchOffChance = 0.4f;

    [SerializeField, Min(0f)] private float glitchMinIntensity = 0f;
    [SerializeField] private bool useMaterialPropertyBlock = true;

    private MaterialPropertyBlock propertyBlock;
    /// <summary>
    /// Intensity captured at Awake or SetIntensity; glitch values scale this, so flicker never
    /// compounds on itself.
    /// </summary>
    private float baseIntensity;
    private float glitchTimer;
    private Material[] instancedMaterials;

    private void Awake()
    {
        if (targetRenderer == null)
        {
            targetRenderer = GetComponent<Renderer>();
        }

        if (useMaterialPropertyBlock)
        {
            propertyBlock = new MaterialPropertyBlock();
        }

        // Must be stored before any glitch frame overwrites intensity.
        baseIntensity = intensity;
        ApplyEmission();
    }

    private void OnValidate()
    {
        // Lets inspector edits preview in edit mode; at runtime Update or the setters re-apply.
        if (!Application.isPlaying)
        {
            ApplyEmission();
        }
    }

    private void Update()
    {
        if (glitchEnabled)
        {
            UpdateGlitch();
            // While glitching, updateEveryFrame is ignored because the glitch writes emission
            // itself.
            return;
        }

        if (updateEveryFrame)
        {
            ApplyEmission();
        }
    }

    /// <summary>The copies that Renderer.materials made for this renderer are this component's to free.</summary>
    private void OnDestroy()
    {
        if (instancedMaterials == null)
        {
            return;
        }

        foreach (Material mat in instancedMaterials)
        {
            Destroy(mat);
        }
    }

    /// <summary>Set the intensity multiplier at runtime and re-apply.</summary>
    public void SetIntensity(float newIntensity)
    {
        intensity = Mathf.Max(0f, newIntensity);
        // Without this the next glitch tick would rescale from the old base and undo the new
        // value.
        baseIntensity = intensity;
        ApplyEmission();
    }

    /// <summary>Change the emission color at runtime and re-apply (keeps current intensity).</summary>
    public void SetEmissionColor(Color newColor)
    {
        emissionColor = newColor;
        ApplyEmission();
    }

    private void ApplyEmission()
    {
        if (targetRenderer == null)
        {
            return;
        }

        Color finalEmission = emissionColor * intensity;

        if (useMaterialPropertyBlock)
        {
            if (propertyBlock == null)
            {
                propertyBlock = new MaterialPropertyBlock();
            }

            // Reads the existing block first so other per-renderer overrides on this slot are
            // kept.
            targetRenderer.GetPropertyBlock(propertyBlock, materialIndex);
            propertyBlock.SetColor(EmissionColorId, finalEmission);
            targetRenderer.SetPropertyBlock(propertyBlock, materialIndex);
            return;
        }

        // At runtime Renderer.materials returns instanced copies, so edits affect only this
        // renderer; in edit mode the shared materials are edited, since a copy made there would
        // leak into the scene.
        Material[] materials = Application.isPlaying ? targetRenderer.materials : targetRenderer.sharedMaterials;
        if (Application.isPlaying)
        {
            instancedMaterials = materials;
        }
        if (materialIndex < 0 || materialIndex >= materials.Length)
        {
            return;
        }

        Material mat = materials[materialIndex];
        if (enableEmissionKeyword)
        {
            mat.EnableKeyword("_EMISSION");
        }
        mat.SetColor(EmissionColorId, finalEmission);
    }

    private void UpdateGlitch()
    {
        glitchTimer -= Time.deltaTime;
        // Emission only changes when the timer runs out, not every frame.
        if (glitchTimer > 0f)
        {
            return;
        }

        // Glitch-like: random next interval
        glitchTimer = Random.Range(glitchMinInterval, glitchMaxInterval);

        // Random choice: OFF (0x) or ON (glitchMinIntensity..glitchMaxIntensity)
        float multiplier;
        if (Random.value < glitchOffChance)
        {
            multiplier = 0f;
        }
        else
        {
            // Example: base 1, range 0-4 gives intensity between 0 and 4; the min should not
            // exceed the max.
            multiplier = Random.Range(glitchMinIntensity, glitchMaxIntensity);
        }

        // With a base of 0 every glitch step stays dark.
        intensity = multiplier * baseIntensity;
        ApplyEmission();
    }
}
