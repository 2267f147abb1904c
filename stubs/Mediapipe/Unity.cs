// Stand-in for the MediaPipe Unity plug-in's Unity side: a stand-in camera (640x480, no flips, rotation 0) that
// plays at once, no GPU resources, a Bootstrap that is finished after its Start, and texture frame pools.
using System;
using System.Collections;
using UnityEngine;

namespace Mediapipe
{
    public class Image
    {
        public Image(int width, int height) { this.width = width; this.height = height; }
        public int width { get; }
        public int height { get; }
    }

    public class GpuResources { }

    public class GlContext : IDisposable
    {
        public void Dispose() { }
    }
}

namespace Mediapipe.Unity
{
    public enum ImageReadMode { GPU, CPU, CPUAsync }
    public enum RotationAngle { Rotation0 = 0, Rotation90 = 90, Rotation180 = 180, Rotation270 = 270 }

    public struct ImageTransformationOptions
    {
        public bool flipHorizontally, flipVertically;
        public RotationAngle rotationAngle;
    }

    public class ImageSource
    {
        readonly Texture2D texture = new Texture2D(640, 480);
        public int textureWidth => texture.width;
        public int textureHeight => texture.height;
        public bool isPrepared { get; private set; }

        public IEnumerator Play()
        {
            isPrepared = true;
            yield break;
        }

        public void Stop() => isPrepared = false;
        public Texture GetCurrentTexture() => texture;
        public ImageTransformationOptions GetTransformationOptions() => new ImageTransformationOptions { rotationAngle = RotationAngle.Rotation0 };
    }

    public static class ImageSourceProvider
    {
        public static ImageSource ImageSource { get; } = new ImageSource();
    }

    public static class GpuManager
    {
        /// <summary>No GPU here, so there are no GPU resources and no GL context.</summary>
        public static GpuResources GpuResources => null;
        public static GlContext GetGlContext() => null;
    }

    public static class AssetLoader
    {
        /// <summary>No model runs here, so there is no model file to fetch.</summary>
        public static IEnumerator PrepareAssetAsync(string name, string uniqueKey = null, bool overwriteExisting = false)
        {
            yield break;
        }
    }
}

namespace Mediapipe.Unity.Sample
{
    public class Bootstrap : MonoBehaviour
    {
        public bool isFinished { get; private set; }
        void Start() => isFinished = true;
    }
}

namespace Mediapipe.Unity.Experimental
{
    public class TextureFramePool : IDisposable
    {
        readonly int width, height, poolSize;
        internal int lent;

        public TextureFramePool(int width, int height, TextureFormat format, int poolSize)
        {
            this.width = width;
            this.height = height;
            this.poolSize = poolSize;
        }

        public bool TryGetTextureFrame(out TextureFrame textureFrame)
        {
            textureFrame = lent < poolSize ? new TextureFrame(this, width, height) : null;
            if (textureFrame != null) lent++;
            return textureFrame != null;
        }

        public void Dispose() => lent = poolSize;
    }

    /// <summary>A frame of the stand-in camera; there are no pixels to copy.</summary>
    public class TextureFrame
    {
        readonly TextureFramePool pool;
        readonly int width, height;
        bool released;

        internal TextureFrame(TextureFramePool pool, int width, int height)
        {
            this.pool = pool;
            this.width = width;
            this.height = height;
        }

        public void ReadTextureOnCPU(Texture src, bool flipHorizontally, bool flipVertically) { }
        public void ReadTextureOnGPU(Texture src, bool flipHorizontally, bool flipVertically) { }
        public AsyncGPUReadbackRequest ReadTextureAsync(Texture src, bool flipHorizontally, bool flipVertically) => new AsyncGPUReadbackRequest(Time.frameCount);
        /// <summary>
        /// Images built here carry only a width and a height, with no pixel data. The plug-in's
        /// images hold the frame's pixels.
        /// </summary>
        public Image BuildCPUImage() => new Image(width, height);
        public Image BuildGPUImage(GlContext glContext) => new Image(width, height);

        public void Release()
        {
            if (released) return;
            released = true;
            pool.lent--;
        }
    }
}
