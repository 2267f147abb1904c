using UnityEngine;

public class AperturaBoton : MonoBehaviour
{
    [SerializeField] private Animator animator;

    [SerializeField] private string stateName = "Apertura";

    [Header("Timing")]
    [SerializeField, Min(0.05f)] private float openDuration = 0.35f;
    [SerializeField, Min(0.05f)] private float closeDuration = 0.35f;

    private float t;
    private bool hover;

    void Reset()
    {
        animator = GetComponent<Animator>();
    }

    void Awake()
    {
        if (!animator) animator = GetComponent<Animator>();
        if (!animator) return;

        // Congelamos el Animator: el tiempo se controla por script.
        animator.speed = 0f;

        t = 0f;   // empezar cerrado (hover=false)
        ApplyTime();
    }

    void OnMouseEnter()
    {
        hover = true;
    }

    void OnMouseExit()
    {
        hover = false;
    }

    void Update()
    {
        if (!animator) return;

        float duration = hover ? openDuration : closeDuration;
        float dir = hover ? 1f : -1f;

        // t is normalized time from 0 to 1. A 0.35 s duration at 60 fps moves it about 0.048 per
        // frame.
        t = Mathf.Clamp01(t + dir * (Time.deltaTime / duration));
        ApplyTime();
    }

    void ApplyTime()
    {
        // Fijamos el estado “en pausa” y movemos la capa 0 a tiempo t
        animator.Play(stateName, 0, t);
        // Forces the pose to apply this frame, since the Animator itself runs at speed zero.
        animator.Update(0f);
    }
}
