// Stand-in for the MediaPipe Unity plug-in's tasks API. No model can run here: each landmarker reports, for every
// image, the result that the host has set on it (cameraSees) as what the camera sees.
using System.Collections.Generic;
using System.Linq;
using Mediapipe.Tasks.Components.Containers;
using Mediapipe.Tasks.Core;
using Mediapipe.Tasks.Vision.Core;
using UnityEngine;

namespace Mediapipe.Tasks.Core
{
    public class BaseOptions
    {
        public enum Delegate { CPU, GPU }

        /// <summary>
        /// modelAssetBuffer is dropped here, and neither a path nor a buffer is ever read. The real
        /// BaseOptions keeps both for loading the model.
        /// </summary>
        public BaseOptions(Delegate delegateCase = Delegate.CPU, string modelAssetPath = null, byte[] modelAssetBuffer = null)
        {
            this.delegateCase = delegateCase;
            this.modelAssetPath = modelAssetPath;
        }

        public Delegate delegateCase { get; }
        public string modelAssetPath { get; }
    }
}

namespace Mediapipe.Tasks.Vision.Core
{
    public enum RunningMode { IMAGE, VIDEO, LIVE_STREAM }

    public interface ILandmarkerResult<TResult>
    {
        void CloneTo(ref TResult destination);
        bool found { get; }
    }

    /// <summary>A landmarker: for every image it reports cameraSees, the result that the host has set.</summary>
    public abstract class Landmarker<TResult> where TResult : struct, ILandmarkerResult<TResult>
    {
        /// <summary>The host: what the camera sees.</summary>
        public static TResult cameraSees;

        readonly System.Action<TResult, Image, long> resultCallback;

        protected Landmarker(RunningMode runningMode, System.Action<TResult, Image, long> resultCallback)
        {
            this.runningMode = runningMode;
            this.resultCallback = resultCallback;
        }

        public RunningMode runningMode { get; }

        /// <summary>Fills result only when something is found; otherwise it keeps what it held.</summary>
        public bool TryDetect(Image image, ImageProcessingOptions imageProcessingOptions, ref TResult result)
        {
            // Neither the image nor the processing options are looked at, so rotationDegrees
            // changes nothing. numFaces or numHands is not applied either: every landmark set in
            // cameraSees is copied. The real landmarker runs its model on the image instead.
            if (!cameraSees.found) return false;
            cameraSees.CloneTo(ref result);
            return true;
        }

        public bool TryDetectForVideo(Image image, long timestampMillisec, ImageProcessingOptions imageProcessingOptions, ref TResult result) =>
            TryDetect(image, imageProcessingOptions, ref result);

        /// <summary>
        /// The callback runs inside this call, on the caller's thread, in any running mode, and
        /// also when nothing is found. The real landmarker delivers live-stream results later from
        /// its own thread.
        /// </summary>
        public void DetectAsync(Image image, long timestampMillisec, ImageProcessingOptions imageProcessingOptions)
        {
            var result = default(TResult);
            cameraSees.CloneTo(ref result);
            resultCallback?.Invoke(result, image, timestampMillisec);
        }

        /// <summary>No graph runs here, so there is nothing to free.</summary>
        public void Close() { }
    }

    public struct ImageProcessingOptions
    {
        public ImageProcessingOptions(int rotationDegrees = 0) => this.rotationDegrees = rotationDegrees;
        public int rotationDegrees { get; }
    }
}

namespace Mediapipe.Tasks.Components.Containers
{
    public struct NormalizedLandmark
    {
        public NormalizedLandmark(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float x, y, z;
    }

    public struct NormalizedLandmarks
    {
        public NormalizedLandmarks(List<NormalizedLandmark> landmarks) => this.landmarks = landmarks;
        public List<NormalizedLandmark> landmarks;
        internal NormalizedLandmarks Clone() => new NormalizedLandmarks(landmarks?.ToList());
    }

    public struct Landmark
    {
        public Landmark(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float x, y, z;
    }

    public struct Landmarks
    {
        public Landmarks(List<Landmark> landmarks) => this.landmarks = landmarks;
        public List<Landmark> landmarks;
        internal Landmarks Clone() => new Landmarks(landmarks?.ToList());
    }

    public struct Category
    {
        public Category(string categoryName) => this.categoryName = categoryName;
        public string categoryName;
    }

    public struct Classifications
    {
        public Classifications(List<Category> categories) => this.categories = categories;
        public List<Category> categories;
        internal Classifications Clone() => new Classifications(categories?.ToList());
    }
}

namespace Mediapipe.Tasks.Vision.FaceLandmarker
{
    public struct FaceLandmarkerResult : ILandmarkerResult<FaceLandmarkerResult>
    {
        public bool found => faceLandmarks?.Count > 0;
        public List<NormalizedLandmarks> faceLandmarks;
        public List<Matrix4x4> facialTransformationMatrixes;

        public static FaceLandmarkerResult Alloc(int capacity, bool outputFaceBlendshapes = false, bool outputFaceTransformationMatrixes = false) =>
            new FaceLandmarkerResult
            {
                faceLandmarks = new List<NormalizedLandmarks>(capacity),
                facialTransformationMatrixes = outputFaceTransformationMatrixes ? new List<Matrix4x4>(capacity) : null,
            };

        public void CloneTo(ref FaceLandmarkerResult destination)
        {
            destination.faceLandmarks = faceLandmarks?.Select(l => l.Clone()).ToList();
            destination.facialTransformationMatrixes = facialTransformationMatrixes?.ToList();
        }
    }

    public class FaceLandmarkerOptions
    {
        public delegate void ResultCallback(FaceLandmarkerResult faceLandmarksResult, Image image, long timestampMillisec);

        /// <summary>
        /// The base options and the three confidence thresholds are dropped here. In the real
        /// options they steer model loading and detection.
        /// </summary>
        public FaceLandmarkerOptions(BaseOptions baseOptions, RunningMode runningMode = RunningMode.IMAGE, int numFaces = 1,
            float minFaceDetectionConfidence = 0.5f, float minFacePresenceConfidence = 0.5f, float minTrackingConfidence = 0.5f,
            bool outputFaceBlendshapes = false, bool outputFaceTransformationMatrixes = false, ResultCallback resultCallback = null)
        {
            this.runningMode = runningMode;
            this.numFaces = numFaces;
            this.outputFaceBlendshapes = outputFaceBlendshapes;
            this.outputFaceTransformationMatrixes = outputFaceTransformationMatrixes;
            this.resultCallback = resultCallback;
        }

        public RunningMode runningMode { get; }
        public int numFaces { get; }
        public bool outputFaceBlendshapes { get; }
        public bool outputFaceTransformationMatrixes { get; }
        public ResultCallback resultCallback { get; }
    }

    public class FaceLandmarker : Landmarker<FaceLandmarkerResult>
    {
        FaceLandmarker(FaceLandmarkerOptions options) : base(options.runningMode, options.resultCallback == null ? null : options.resultCallback.Invoke) { }

        public static FaceLandmarker CreateFromOptions(FaceLandmarkerOptions options, GpuResources gpuResources = null) => new FaceLandmarker(options);
    }
}

namespace Mediapipe.Tasks.Vision.HandLandmarker
{
    public struct HandLandmarkerResult : ILandmarkerResult<HandLandmarkerResult>
    {
        public bool found => handLandmarks?.Count > 0;
        public List<Classifications> handedness;
        public List<NormalizedLandmarks> handLandmarks;
        public List<Landmarks> handWorldLandmarks;

        public static HandLandmarkerResult Alloc(int capacity) => new HandLandmarkerResult
        {
            handedness = new List<Classifications>(capacity),
            handLandmarks = new List<NormalizedLandmarks>(capacity),
            handWorldLandmarks = new List<Landmarks>(capacity),
        };

        public void CloneTo(ref HandLandmarkerResult destination)
        {
            destination.handedness = handedness?.Select(h => h.Clone()).ToList();
            destination.handLandmarks = handLandmarks?.Select(l => l.Clone()).ToList();
            destination.handWorldLandmarks = handWorldLandmarks?.Select(l => l.Clone()).ToList();
        }
    }

    public class HandLandmarkerOptions
    {
        public delegate void ResultCallback(HandLandmarkerResult handLandmarksResult, Image image, long timestampMillisec);

        public HandLandmarkerOptions(BaseOptions baseOptions, RunningMode runningMode = RunningMode.IMAGE, int numHands = 1,
            float minHandDetectionConfidence = 0.5f, float minHandPresenceConfidence = 0.5f, float minTrackingConfidence = 0.5f,
            ResultCallback resultCallback = null)
        {
            this.runningMode = runningMode;
            this.numHands = numHands;
            this.resultCallback = resultCallback;
        }

        public RunningMode runningMode { get; }
        public int numHands { get; }
        public ResultCallback resultCallback { get; }
    }

    public class HandLandmarker : Landmarker<HandLandmarkerResult>
    {
        HandLandmarker(HandLandmarkerOptions options) : base(options.runningMode, options.resultCallback == null ? null : options.resultCallback.Invoke) { }

        public static HandLandmarker CreateFromOptions(HandLandmarkerOptions options, GpuResources gpuResources = null) => new HandLandmarker(options);
    }
}
