using UnityEngine;

#if UNITY_EDITOR
using UnityEditor;
#endif

#if UNITY_EDITOR
[ExecuteAlways]
#endif
public class NormalizeScaleInEditor : MonoBehaviour
{
#if UNITY_EDITOR
    void OnValidate() => ScheduleNormalize();
    void Awake() => ScheduleNormalize();                // 編集中の動作
    void OnEnable() => ScheduleNormalize();

    void ScheduleNormalize()
    {
        if (Application.isPlaying) return;              // ゲーム中は行わない
        EditorApplication.delayCall += () =>
        {
            if (this == null) return;
            var s = transform.localScale;
            transform.localScale = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
        };
    }
#endif
}
