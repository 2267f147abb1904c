/*
 * Moves a head Transform by how far a tracked face has moved since it was first seen, using
 * MediaPipe's face landmarker on frames from the sample image source. The Run coroutine waits for
 * Bootstrap, builds the landmarker, then reads a frame into a pooled texture each pass and sends
 * it for detection. Results arrive through OnFaceLandmarkDetectionOutput, which may run off the
 * main thread, and are copied under resultLock. Update copies that result, turns the first face's
 * landmarks into one position, publishes a FacePacket under packetLock, and eases the head toward
 * a calibrated base plus a scaled offset.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Mediapipe;
using Mediapipe.Unity;
using Mediapipe.Unity.Sample;
using Mediapipe.Tasks.Vision.Core;
using Mediapipe.Tasks.Vision.FaceLandmarker;
using Mediapipe.Tasks.Core;
using Mediapipe.Tasks.Components.Containers;

namespace FaceTracking
{
    // Drive a head/head-bone Transform from MediaPipe face position.
    public class MediaPipeHeadFaceTracker : MonoBehaviour, IFacePacketProvider
    {
        [Header("Target")]
        public Transform head;
        /// <summary>
        /// Rewritten on every Update that has a face, as the scaled landmark offset plus
        /// positionOffset, before smoothing; it is not reset when the face is lost.
        /// </summary>
        public Vector3 currentOffset;

        /// <summary>
        /// Read only at calibration: when false, basePosition is left as it is, which is zero
        /// unless SetBasePosition was called.
        /// </summary>
        public bool zeroOnStart = true;
        public bool useHeadAsZero = true;

        [Header("Position Mapping")]
        public Vector3 positionScale = new Vector3(0.4f, 0.4f, 0.6f);
        public Vector3 positionOffset = Vector3.zero;
        /// <summary>
        /// Exponential rate for easing the head toward its target; zero or less makes the head jump
        /// straight there each frame.
        /// </summary>
        public float positionSmooth = 10f;
        /// <summary>
        /// When false, TryGetLatestPacket reports nothing, although packets are still built every
        /// Update.
        /// </summary>
        public bool provideLatestPacket = true;
        /// <summary>
        /// Flips the sign of the x offset after the origin minus current subtraction.
        /// </summary>
        public bool invertX = true;
        public bool invertY;
        public bool invertZ;

        [Header("MediaPipe")]
        public bool autoStart = true;
        public bool createBootstrapIfMissing = true;
        public BaseOptions.Delegate delegateMode;
        public ImageReadMode imageReadMode = ImageReadMode.CPUAsync;
        public RunningMode runningMode = RunningMode.LIVE_STREAM;
        public int numFaces = 1;
        public float minFaceDetectionConfidence = 0.5f;
        public float minFacePresenceConfidence = 0.5f;
        public float minTrackingConfidence = 0.5f;
        public bool outputFaceBlendshapes;
        public bool outputFacialTransformationMatrixes = true;
        public bool useLandmarkCentroidForPosition = true; 
        /// <summary>
        /// Only used when the centroid is off, and clamped into the landmark list, so an
        /// out-of-range index picks the first or last landmark.
        /// </summary>
        public int landmarkIndexForPosition = 1; // nose tip
        // Head position is derived from selected face landmarks only.

        private FaceLandmarker taskApi;
        private Mediapipe.Unity.Experimental.TextureFramePool textureFramePool;
        private Coroutine runCoroutine;
        private Bootstrap bootstrap;
        private readonly object resultLock = new object();
        private readonly object packetLock = new object();
        /// <summary>
        /// Written by the detection callback under resultLock and copied out by readers, so the
        /// landmarker's own result buffer is never shared.
        /// </summary>
        private FaceLandmarkerResult latestResult;
        /// <summary>
        /// Reused target for those copies, so Update and TryGetLatestFaceLandmarks read a stable
        /// snapshot outside the lock.
        /// </summary>
        private FaceLandmarkerResult workingResult;
        /// <summary>
        /// Goes true at the first callback and stays true, so it only tells readers that
        /// latestResult has been filled once.
        /// </summary>
        private bool hasResult;
        /// <summary>
        /// Replaced by a new object on each Update rather than changed, so a reader holding an old
        /// packet never sees it change.
        /// </summary>
        private FacePacket latest;
        /// <summary>
        /// Set on the first frame that yields a face position and not cleared in this class, so
        /// later faces keep the same origin.
        /// </summary>
        private bool calibrated;
        private Vector3 originPos;
        private Vector3 basePosition;

        private void Awake()
        {
            if (head == null)
            {
                head = transform;
            }
        }

        private void Start()
        {
            if (autoStart)
            {
                runCoroutine = StartCoroutine(Run());
            }
        }

        private IEnumerator Run()
        {
            bootstrap = FindBootstrap();
            if (bootstrap == null)
            {
                Debug.LogError("MediaPipe Bootstrap not found. Import the samples and ensure Bootstrap.prefab exists.");
                yield break;
            }

            // The landmarker and GPU resources depend on Bootstrap finishing its setup, so nothing
            // below may run earlier.
            yield return new WaitUntil(() => bootstrap.isFinished);

            string modelPath = GetModelPath();
            yield return AssetLoader.PrepareAssetAsync(modelPath);

            // The callback is wired only in LIVE_STREAM; IMAGE and VIDEO modes get results back
            // synchronously and pass them to the same method by hand further down.
            var options = new FaceLandmarkerOptions(
                new BaseOptions(delegateMode, modelPath, null),
                runningMode,
                numFaces,
                minFaceDetectionConfidence,
                minFacePresenceConfidence,
                minTrackingConfidence,
                outputFaceBlendshapes,
                outputFacialTransformationMatrixes,
                runningMode == RunningMode.LIVE_STREAM ? new FaceLandmarkerOptions.ResultCallback(OnFaceLandmarkDetectionOutput) : null
            );

            // GPU resources may be null here; the GPU image path below checks for that separately.
            taskApi = FaceLandmarker.CreateFromOptions(options, GpuManager.GpuResources);

            var imageSource = ImageSourceProvider.ImageSource;
            yield return imageSource.Play();

            if (!imageSource.isPrepared)
            {
                Debug.LogError("Failed to start ImageSource, exiting...");
                yield break;
            }

            // Holds up to 10 frames; when every frame is in use, the loop below yields a frame and
            // tries again.
            textureFramePool = new Mediapipe.Unity.Experimental.TextureFramePool(
                imageSource.textureWidth,
                imageSource.textureHeight,
                TextureFormat.RGBA32,
                10
            );

            var transformationOptions = imageSource.GetTransformationOptions();
            var flipHorizontally = transformationOptions.flipHorizontally;
            var flipVertically = transformationOptions.flipVertically;
            // Passes the source's rotation to the landmarker, while flips are handled when the
            // texture is read into the frame.
            var imageProcessingOptions = new ImageProcessingOptions(rotationDegrees: (int)transformationOptions.rotationAngle);

            // The WaitUntil lambda captures this local, so each new readback assigned in the loop
            // is the one it polls.
            AsyncGPUReadbackRequest req = default;
            var waitUntilReqDone = new WaitUntil(() => req.done);
            var waitForEndOfFrame = new WaitForEndOfFrame();
            var result = FaceLandmarkerResult.Alloc(options.numFaces, options.outputFaceBlendshapes, options.outputFaceTransformationMatrixes);

            // GPU images are built only on OpenGL ES 3 with GPU resources present; otherwise
            // choosing ImageReadMode.GPU throws inside the loop.
            bool canUseGpuImage = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.OpenGLES3 && GpuManager.GpuResources != null;
            using var glContext = canUseGpuImage ? GpuManager.GetGlContext() : null;
            while (true)
            {
                if (!textureFramePool.TryGetTextureFrame(out var textureFrame))
                {
                    yield return null;
                    continue;
                }

                Image image;
                switch (imageReadMode)
                {
                    case ImageReadMode.GPU:
                        if (!canUseGpuImage)
                        {
                            throw new Exception("ImageReadMode.GPU is not supported");
                        }
                        textureFrame.ReadTextureOnGPU(imageSource.GetCurrentTexture(), flipHorizontally, flipVertically);
                        image = textureFrame.BuildGPUImage(glContext);
                        // The GPU path waits for end of frame after building the image, while the
                        // synchronous CPU path waits before reading, so the camera texture for
                        // this frame has been rendered.
                        yield return waitForEndOfFrame;
                        break;
                    case ImageReadMode.CPU:
                        yield return waitForEndOfFrame;
                        textureFrame.ReadTextureOnCPU(imageSource.GetCurrentTexture(), flipHorizontally, flipVertically);
                        image = textureFrame.BuildCPUImage();
                        textureFrame.Release();
                        break;
                    case ImageReadMode.CPUAsync:
                    default:
                        req = textureFrame.ReadTextureAsync(imageSource.GetCurrentTexture(), flipHorizontally, flipVertically);
                        yield return waitUntilReqDone;

                        // A failed readback drops the frame and retries on the next loop pass
                        // without sending an image; the frame goes back to the pool.
                        if (req.hasError)
                        {
                            Debug.LogWarning("Failed to read texture from the image source");
                            textureFrame.Release();
                            continue;
                        }
                        image = textureFrame.BuildCPUImage();
                        textureFrame.Release();
                        break;
                }

                switch (taskApi.runningMode)
                {
                    case RunningMode.IMAGE:
                        // Synchronous results go through the same callback as live-stream results,
                        // so Update reads both the same way; a frame with no face passes an empty
                        // result, since the reused one still holds the last face.
                        OnFaceLandmarkDetectionOutput(taskApi.TryDetect(image, imageProcessingOptions, ref result) ? result : default, image, GetCurrentTimestampMillisec());
                        break;
                    case RunningMode.VIDEO:
                        OnFaceLandmarkDetectionOutput(taskApi.TryDetectForVideo(image, GetCurrentTimestampMillisec(), imageProcessingOptions, ref result) ? result : default, image, GetCurrentTimestampMillisec());
                        break;
                    case RunningMode.LIVE_STREAM:
                        // Results for this frame come later through the callback, so the loop goes
                        // straight on to the next frame.
                        taskApi.DetectAsync(image, GetCurrentTimestampMillisec(), imageProcessingOptions);
                        break;
                }
            }
        }

        /// <summary>
        /// Runs on the main thread, taking the newest detection result as a copy under the lock so
        /// the callback can keep writing while the head moves.
        /// </summary>
        private void Update()
        {
            FaceLandmarkerResult result;
            bool hasResultSnapshot;
            lock (resultLock)
            {
                latestResult.CloneTo(ref workingResult);
                result = workingResult;
                hasResultSnapshot = hasResult;
            }

            if (!hasResultSnapshot || result.faceLandmarks == null || result.faceLandmarks.Count == 0)
            {
                // A packet with hasFace false is still published, so consumers learn that the face
                // was lost and not just that no update came.
                UpdateLatestPacket(false, Vector3.zero, null);
                return;
            }

            if (!TryGetFacePosition(result.faceLandmarks[0], out var p))
            {
                UpdateLatestPacket(false, Vector3.zero, null);
                return;
            }

            Matrix4x4? faceMatrix = null;
            if (outputFacialTransformationMatrixes && result.facialTransformationMatrixes != null && result.facialTransformationMatrixes.Count > 0)
            {
                faceMatrix = result.facialTransformationMatrixes[0];
            }

            UpdateLatestPacket(true, p, faceMatrix);

            if (head == null)
                return;

            // First position seen becomes the origin; with zeroOnStart and useHeadAsZero the
            // head's current place becomes the base, so the head starts where it stands.
            if (!calibrated)
            {
                originPos = p;
                if (zeroOnStart)
                {
                    basePosition = useHeadAsZero
                        ? head.position
                        : Vector3.zero;
                }

                calibrated = true;
            }

            // Example: origin x 0.5, now 0.6, scale 0.4, invertX on gives (0.5 - 0.6) * 0.4 * -1 =
            // 0.04, so the head moves +0.04 in x. Depth uses current minus origin, so its sign
            // runs the other way from x and y.
            float dx = (originPos.x - p.x) * positionScale.x * (invertX ? -1f : 1f);
            float dy = (originPos.y - p.y) * positionScale.y * (invertY ? -1f : 1f);
            float dz = (p.z - originPos.z) * positionScale.z * (invertZ ? -1f : 1f);

            currentOffset = new Vector3(dx, dy, dz) + positionOffset;
            Vector3 targetPos = basePosition + currentOffset;

            // Frame-rate independent easing: with positionSmooth 10 and a 0.016 s frame, t = 1 -
            // e^-0.16, about 0.15 of the remaining gap.
            float t = positionSmooth > 0f ? 1f - Mathf.Exp(-positionSmooth * Time.deltaTime) : 1f;
            head.position = Vector3.Lerp(head.position, targetPos, t);
        }

        /// <summary>
        /// Changes where offsets are added from; snapping also moves the head now, and otherwise
        /// Update eases it there.
        /// </summary>
        public void SetBasePosition(Vector3 position, bool snapToPosition)
        {
            basePosition = position;
            if (snapToPosition && head != null)
            {
                head.position = position;
            }
        }

        /// <summary>
        /// Once Update has run, a packet always exists, so true can still mean no face; callers
        /// check hasFace.
        /// </summary>
        public bool TryGetLatestPacket(out FacePacket packet)
        {
            packet = null;
            if (!provideLatestPacket)
                return false;

            lock (packetLock)
            {
                packet = latest;
            }

            return packet != null;
        }

        /// <summary>
        /// Copies the first face's normalized landmarks into a new array, leaving out the presence
        /// and visibility data.
        /// </summary>
        public bool TryGetLatestFaceLandmarks(out Vector3[] landmarks)
        {
            landmarks = null;

            FaceLandmarkerResult result;
            lock (resultLock)
            {
                if (!hasResult)
                    return false;

                latestResult.CloneTo(ref workingResult);
                result = workingResult;
            }

            if (result.faceLandmarks == null || result.faceLandmarks.Count == 0)
                return false;

            List<NormalizedLandmark> faceLandmarks = result.faceLandmarks[0].landmarks;
            if (faceLandmarks == null || faceLandmarks.Count == 0)
                return false;

            int count = faceLandmarks.Count;
            landmarks = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                var lm = faceLandmarks[i];
                landmarks[i] = new Vector3(lm.x, lm.y, lm.z);
            }

            return true;
        }

        private void OnDestroy()
        {
            StopRunner();
        }

        /// <summary>
        /// Stops the coroutine first so the loop can no longer touch the pool or the landmarker
        /// that are released next.
        /// </summary>
        private void StopRunner()
        {
            if (runCoroutine != null)
            {
                StopCoroutine(runCoroutine);
            }
            runCoroutine = null;

            textureFramePool?.Dispose();
            textureFramePool = null;

            ImageSourceProvider.ImageSource?.Stop();

            taskApi?.Close();
            taskApi = null;
        }

        /// <summary>
        /// In LIVE_STREAM this may run on a MediaPipe thread, so it only copies the result under
        /// the lock and leaves all Unity calls to Update.
        /// </summary>
        private void OnFaceLandmarkDetectionOutput(FaceLandmarkerResult result, Image image, long timestamp)
        {
            lock (resultLock)
            {
                result.CloneTo(ref latestResult);
                hasResult = true;
            }
        }

        private bool TryGetFacePosition(NormalizedLandmarks landmarks, out Vector3 pos)
        {
            pos = Vector3.zero;

            var lm = landmarks.landmarks;
            if (lm == null)
                return false;

            int count = lm.Count;
            if (count <= 0)
                return false;

            // The centroid averages every landmark on each axis, which is steadier than any single
            // point.
            if (useLandmarkCentroidForPosition)
            {
                float sx = 0f, sy = 0f, sz = 0f;
                for (int i = 0; i < count; i++)
                {
                    var l = lm[i];
                    sx += l.x;
                    sy += l.y;
                    sz += l.z;
                }
                pos = new Vector3(sx / count, sy / count, sz / count);
                return true;
            }

            int idx = Mathf.Clamp(landmarkIndexForPosition, 0, count - 1);
            if (idx < 0 || idx >= count)
                return false;

            var s = lm[idx];
            pos = new Vector3(s.x, s.y, s.z);
            return true;
        }

        private void UpdateLatestPacket(bool hasFace, Vector3 pos, Matrix4x4? faceMatrix)
        {
            // Position and matrix become new arrays in each packet, so later frames never change
            // one already handed out.
            var packetSnapshot = new FacePacket
            {
                hasFace = hasFace,
                pos = hasFace ? new float[] { pos.x, pos.y, pos.z } : null,
                m44 = faceMatrix.HasValue ? MatrixToArray(faceMatrix.Value) : null
            };

            lock (packetLock)
            {
                latest = packetSnapshot;
            }
        }

        /// <summary>
        /// Flattens row by row: the first four values are m00 to m03, the first row of the matrix.
        /// </summary>
        private static float[] MatrixToArray(Matrix4x4 m)
        {
            return new float[]
            {
                m.m00, m.m01, m.m02, m.m03,
                m.m10, m.m11, m.m12, m.m13,
                m.m20, m.m21, m.m22, m.m23,
                m.m30, m.m31, m.m32, m.m33
            };
        }

        /// <summary>
        /// Uses a Bootstrap already in the scene; otherwise loads the one named Bootstrap from
        /// Resources and keeps it across scene loads. Null makes Run log an error and stop.
        /// </summary>
        private Bootstrap FindBootstrap()
        {
            var b = FindFirstObjectByType<Bootstrap>();
            if (b != null)
                return b;

            if (!createBootstrapIfMissing)
                return null;

            var prefab = Resources.Load<GameObject>("Bootstrap");
            if (prefab == null)
                return null;

            var go = Instantiate(prefab);
            go.name = "Bootstrap";
            DontDestroyOnLoad(go);
            return go.GetComponent<Bootstrap>();
        }

        private string GetModelPath()
        {
            // The blendshapes model is needed whenever blendshape output is on.
            return outputFaceBlendshapes
                ? "face_landmarker_v2_with_blendshapes.bytes"
                : "face_landmarker_v2.bytes";
        }

        private long GetCurrentTimestampMillisec()
        {
            // Frame timestamps in milliseconds from real startup time, e.g. 12.3456 s gives 12345;
            // VIDEO and LIVE_STREAM modes need these to keep increasing.
            return (long)(Time.realtimeSinceStartup * 1000);
        }
    }

    public interface IFacePacketProvider
    {
        bool TryGetLatestPacket(out FacePacket packet);
    }
}
