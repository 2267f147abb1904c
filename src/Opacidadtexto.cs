using UnityEngine;

/// <summary>
/// Fades a UI text or sprite visibility in and out.
/// Attach to a UI text object, a sprite object, or any mix of both.
/// When the mouse hovers the object it fades to fully visible; when not hovering it fades out.
/// If both a UI group and a sprite are assigned, both are faded together.
/// </summary>
public class Opacidadtexto : MonoBehaviour
{
    [SerializeField] private CanvasGroup target;
    [SerializeField] private SpriteRenderer targetSprite;
    [SerializeField] private float hiddenAlpha = 0f;
    [SerializeField] private float fadeSpeed = 6f;
    [SerializeField] private float visibleAlpha = 1f;

    private bool isHovering;

    private void Awake()
    {
        if (target == null)
        {
            // A CanvasGroup is added if missing, so target is non-null after this block.
            target = GetComponent<CanvasGroup>();
            if (target == null)
            {
                target = gameObject.AddComponent<CanvasGroup>();
            }
        }

        if (targetSprite == null)
        {
            targetSprite = GetComponent<SpriteRenderer>();
        }

        if (target != null)
        {
            // Starts hidden so the first hover fades in instead of popping.
            target.alpha = hiddenAlpha;
        }

        if (targetSprite != null)
        {
            Color initialColor = targetSprite.color;
            initialColor.a = hiddenAlpha;
            targetSprite.color = initialColor;
        }
    }

    private void Update()
    {
        // Only the hover flag is stored; the fade itself happens every frame here.
        float alpha = isHovering ? visibleAlpha : hiddenAlpha;
        if (target != null)
        {
            // MoveTowards gives a linear fade: at speed 6, going from 0 to 1 takes about 1/6
            // second.
            target.alpha = Mathf.MoveTowards(target.alpha, alpha, fadeSpeed * Time.deltaTime);
        }

        if (targetSprite != null)
        {
            Color color = targetSprite.color;
            color.a = Mathf.MoveTowards(color.a, alpha, fadeSpeed * Time.deltaTime);
            targetSprite.color = color;
        }
    }

    /// <summary>
    /// Unity only sends these mouse events when the object has a Collider or Collider2D.
    /// </summary>
    private void OnMouseEnter()
    {
        isHovering = true;
    }

    private void OnMouseExit()
    {
        isHovering = false;
    }
}
