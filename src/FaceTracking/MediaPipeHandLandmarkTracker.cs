/*
 * Runs a MediaPipe hand landmarker on frames from the shared image source and feeds the detected
 * hands to a HandGestureReceiverUDP in place of that receiver's own input. A coroutine waits for
 * the Bootstrap, prepares the model and creates the task. It then loops: take a pooled frame, read
 * the camera texture on the GPU, on the CPU or by async readback, and submit it in the chosen
 * running mode. Results reach OnHandLandmarkDetectionOutput, which clones them into a locked
 * buffer. Update copies that buffer, sorts the hands into fixed 63-float left and right arrays,
 * injects a packet and mirrors the arrays as Vector3 for TryGetLatestHands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mediapipe.Tasks.Components.Containers;
using Mediapipe.Tasks.Core;
using Mediapipe.Tasks.Vision.Core;
using Mediapipe.Tasks.Vision.HandLandmarker;
using Mediapipe.Unity;
using Mediapipe.Unity.Experimental;
using Mediapipe.Unity.Sample;
using UnityEngine;
using UnityEngine.Rendering;

namespace FaceTracking
{
    public class MediaPipeHandLandmarkTracker : MonoBehaviour
    {
        [Header("Target")]
        public HandGestureReceiverUDP receiver;  // 数据最终要输出到的接收脚本
        /// <summary>
        /// When set, Update searches the scene every frame until a receiver is found.
        /// </summary>
        public bool autoFindReceiver=true;

        [Header("MediaPipe")]
        public bool autoStart=true;  // 启动时自动开始预测
        public bool createBootstrapIfMissing=true;  // 场景中没有 MediaPipe Bootstrap 时自动生成
        public ImageReadMode imageReadMode=ImageReadMode.CPUAsync;  // 图像读取模式
        public RunningMode runningMode=RunningMode.LIVE_STREAM;  // 视频流模式
        public Mediapipe.Tasks.Core.BaseOptions.Delegate delegateMode;  // 运行后端 (GPU/CPU)

        [Header("Hand Tracking Parameters")]
        public int numHands=2;  // 预测手部数量
        public float minHandDetectionConfidence=0.5f;  // 初始检测置信度
        public float minHandPresenceConfidence=0.5f;  // 持续追踪置信度
        public float minTrackingConfidence=0.5f;  // 追踪平滑度置信度
        /// <summary>
        /// Chooses handWorldLandmarks over the normalized image landmarks when filling the packet
        /// arrays.
        /// </summary>
        public bool useWorldLandmarks=false;  // 是否使用世界坐标系下的绝对空间三维数据

        /// <summary>
        /// Guards latestResult and hasResult, which the detection handler writes and Update reads.
        /// </summary>
        readonly object resultLock=new object();  // 线程锁

        HandLandmarkerResult latestResult;  // 回调函数接收到的最新一帧数据
        /// <summary>
        /// Update clones into this buffer while holding the lock, then works on the copy outside
        /// it.
        /// </summary>
        HandLandmarkerResult workingResult;  // 处理中的缓冲区
        /// <summary>
        /// Stays false until the first output arrives; until then Update sends empty packets.
        /// </summary>
        bool hasResult;  // 标记是否已经收到过结果

        HandLandmarker taskApi;  // 核心的 MediaPipe API
        TextureFramePool textureFramePool;  // 图像帧池
        Coroutine runCoroutine;  // 图像处理协程
        Bootstrap bootstrap;  // MediaPipe 系统的初始化引导组件

        // 为最终要传输的数据预先分配好固定长度的一维数组 (21个点 x 3)
        readonly float[] leftLandmarks=new float[63];
        /// <summary>
        /// Reused for every packet, so the arrays a receiver gets are overwritten on the next
        /// Update; landmark i occupies indices i*3 to i*3+2 as x, y, z.
        /// </summary>
        readonly float[] rightLandmarks=new float[63];
        // 为 Unity 端的 Gizmos 画图专门保留的缓存数组
        readonly Vector3[] latestLeft=new Vector3[21];
        readonly Vector3[] latestRight=new Vector3[21];
        /// <summary>
        /// A separate lock for the Vector3 mirrors, so TryGetLatestHands callers do not contend
        /// with resultLock.
        /// </summary>
        readonly object handLock=new object();
        bool latestLeftDetected;
        bool latestRightDetected;

        void Start()
        {
            if(autoStart)
            {
                // Stored so StopRunner can stop it; with autoStart off, nothing in this class
                // starts the coroutine.
                runCoroutine=StartCoroutine(Run());
            }
        }

        // 异步主循环
        IEnumerator Run()
        {
            // 第一步：获取 MediaPipe 的 Bootstrap 初始化节点
            bootstrap=FindBootstrap();
            if(bootstrap==null)
            {
                Debug.LogError("MediaPipe Bootstrap not found. Import the samples and ensure Bootstrap.prefab exists.");
                yield break;
            }

            // 等待 Bootstrap 完成 GPU 资源、摄像头图源等基础初始化
            yield return new WaitUntil(() => bootstrap.isFinished);

            // 第二步：加载手部关键点模型 (hand_landmarker.bytes)
            string modelPath="hand_landmarker.bytes";
            // The options below refer to the model by this same path, so the load has to finish
            // first.
            yield return AssetLoader.PrepareAssetAsync(modelPath,overwriteExisting:false);

            // 第三步：实例化手部追踪引擎 API
            var options=new HandLandmarkerOptions(
                new BaseOptions(delegateMode,modelPath),
                runningMode,
                numHands,
                minHandDetectionConfidence,
                minHandPresenceConfidence,
                minTrackingConfidence,
                runningMode==RunningMode.LIVE_STREAM ? OnHandLandmarkDetectionOutput : null
            );

            // The task uses the GPU resources set up by the Bootstrap. The options set the
            // callback only for LIVE_STREAM; in the other modes the loop below calls the handler
            // itself.
            taskApi=HandLandmarker.CreateFromOptions(options,GpuManager.GpuResources);

            var imageSource=ImageSourceProvider.ImageSource;
            // Play is awaited before isPrepared is checked, so a source that did not start ends
            // the coroutine with an error.
            yield return imageSource.Play();

            if(!imageSource.isPrepared)
            {
                Debug.LogError("Failed to start ImageSource, exiting...");
                yield break;
            }

            // 第四步：初始化一个图像传输帧池 (缓冲区)
            textureFramePool=new TextureFramePool(
                imageSource.textureWidth,
                imageSource.textureHeight,
                TextureFormat.RGBA32,
                10
            );

            var transformationOptions=imageSource.GetTransformationOptions();
            bool flipHorizontally=transformationOptions.flipHorizontally;  // 水平镜像(为了还原前置摄像头的画面)
            bool flipVertically=transformationOptions.flipVertically;  // 垂直翻转
            // The rotation reaches MediaPipe through ImageProcessingOptions, while the flips are
            // applied when the texture is copied into the frame.
            int imageProcessingRotation=(int)transformationOptions.rotationAngle;  // 自动纠正手机摄像头旋转角度

            var imageProcessingOptions=new ImageProcessingOptions(rotationDegrees:imageProcessingRotation);

            // Placeholder only; each ReadTextureAsync call replaces it, and the WaitUntil lambda
            // captures the variable, so it always checks the latest request.
            var req=new AsyncGPUReadbackRequest();
            var waitUntilReqDone=new WaitUntil(() => req.done);
            var waitForEndOfFrame=new WaitForEndOfFrame();

            // Passed by ref to the synchronous detectors, so in IMAGE and VIDEO modes every frame
            // writes into this same object.
            var result=HandLandmarkerResult.Alloc(options.numHands);  // 预先分配结果缓冲区，循环中复用
            // GPU images are built only on OpenGL ES 3 with GPU resources present; otherwise no GL
            // context is acquired and the GPU read mode throws.
            bool canUseGpuImage=SystemInfo.graphicsDeviceType==GraphicsDeviceType.OpenGLES3 && GpuManager.GpuResources!=null;
            using var glContext=canUseGpuImage ? GpuManager.GetGlContext() : null;

            // ==== 主循环：读取图像并交给 MediaPipe 识别 ====
            while(true)
            {
                // All ten pool frames may still be in use; the loop then waits a frame and tries
                // again.
                if(!textureFramePool.TryGetTextureFrame(out var textureFrame))
                {
                    yield return null;
                    continue;
                }

                Mediapipe.Image image;
                switch(imageReadMode)
                {
                    case ImageReadMode.GPU:
                        // 直接在 GPU 上读取图像
                        if(!canUseGpuImage)
                        {
                            // The exception leaves the coroutine, which ends the capture loop.
                            throw new Exception("ImageReadMode.GPU is not supported");
                        }
                        textureFrame.ReadTextureOnGPU(imageSource.GetCurrentTexture(),flipHorizontally,flipVertically);
                        image=textureFrame.BuildGPUImage(glContext);
                        yield return waitForEndOfFrame;
                        break;
                    case ImageReadMode.CPU:
                        // CPU直接拷贝
                        yield return waitForEndOfFrame;
                        textureFrame.ReadTextureOnCPU(imageSource.GetCurrentTexture(),flipHorizontally,flipVertically);
                        image=textureFrame.BuildCPUImage();
                        // Releasing right after the image is built returns the frame to the pool
                        // for later iterations.
                        textureFrame.Release();
                        break;
                    case ImageReadMode.CPUAsync:
                    default:
                    {
                        // 异步拷贝，等待 GPU 完成这帧的复制 (不占主渲染线程)
                        req=textureFrame.ReadTextureAsync(imageSource.GetCurrentTexture(),flipHorizontally,flipVertically);
                        // Suspends only the coroutine until the GPU readback completes; the rest
                        // of the frame keeps running.
                        yield return waitUntilReqDone;

                        if(req.hasError)
                        {
                            Debug.LogWarning("Failed to read texture from the image source");
                            // On a failed readback the frame goes back to the pool and the loop
                            // retries with the next pool frame.
                            textureFrame.Release();
                            continue;
                        }

                        image=textureFrame.BuildCPUImage();
                        textureFrame.Release();
                        break;
                    }
                }

                // 将图像交给 MediaPipe API 执行识别
                switch(taskApi.runningMode)
                {
                    case RunningMode.IMAGE:
                    {
                        // 没有检测到手时传空结果：复用的缓冲区里还留着上一帧的手
                        OnHandLandmarkDetectionOutput(taskApi.TryDetect(image,imageProcessingOptions,ref result) ? result : default,image,GetCurrentTimestampMillisec());
                        break;
                    }
                    case RunningMode.VIDEO:
                    {
                        // Detects with the current timestamp and sends the outcome through the
                        // same handler as the live stream, with an empty result when no hand is
                        // found.
                        OnHandLandmarkDetectionOutput(taskApi.TryDetectForVideo(image,GetCurrentTimestampMillisec(),imageProcessingOptions,ref result) ? result : default,image,GetCurrentTimestampMillisec());
                        break;
                    }
                    case RunningMode.LIVE_STREAM:
                    {
                        // LIVE_STREAM模式专用：流式异步投递，数据在 OnHandLandmarkDetectionOutput 中回传
                        taskApi.DetectAsync(image,GetCurrentTimestampMillisec(),imageProcessingOptions);
                        break;
                    }
                }
            }
        }

        void Update()
        {
            // 自动匹配相关的组件
            if(receiver==null&&autoFindReceiver)
            {
                // Repeated every frame while none exists, so a receiver added later is still
                // picked up.
                receiver=FindFirstObjectByType<HandGestureReceiverUDP>();
            }
            if(receiver==null)
                return;

            // 让接收脚本改用外部注入的数据
            receiver.useExternalInput=true;

            // 线程安全的读取最新数据
            HandLandmarkerResult currentResult;
            bool readyForPacket;
            lock(resultLock)
            {
                // Because the copy is made under the lock, a handler call that lands while Update
                // is running cannot change the data read below.
                latestResult.CloneTo(ref workingResult);
                currentResult=workingResult;
                readyForPacket=hasResult;
            }

            // 初始化要发送的 Packet 包
            HandPacket packet=new HandPacket
            {
                leftDetected=false,
                rightDetected=false,
                leftLandmarks=leftLandmarks,
                rightLandmarks=rightLandmarks,
                hasGestureData=false,
            };

            // 如果没有识别到手部，打包清零数据直接送走
            if(!readyForPacket||currentResult.handLandmarks==null||currentResult.handLandmarks.Count==0)
            {
                // Both arrays are zeroed, so the receiver and the Vector3 mirror see all-zero
                // landmarks with both detected flags false.
                ClearLandmarks(leftLandmarks);
                ClearLandmarks(rightLandmarks);
                receiver.InjectPacket(packet);
                UpdateLatestHands(packet);
                return;
            }

            // 如果识别到了，先把数组全部清零
            ClearLandmarks(leftLandmarks);
            ClearLandmarks(rightLandmarks);

            int handCount=currentResult.handLandmarks.Count;
            // Hands are taken in result order; if two hands report the same side, the later one
            // overwrites the earlier in that side's array.
            for(int handIndex=0;handIndex<handCount;handIndex++)
            {
                // MediaPipe告诉我们这只手是左手还是右手
                bool?isLeftMaybe=GetIsLeft(currentResult,handIndex);

                // 默认推定：如果左手还没数据就当左手，如果右手还没数据就当右手
                if(isLeftMaybe==null)
                {
                    // A hand with unknown handedness takes the first free side, left before right;
                    // if both are already taken, it stays null and is dropped below.
                    if(!packet.leftDetected)
                    {
                        isLeftMaybe=true;
                    }
                    else if(!packet.rightDetected)
                    {
                        isLeftMaybe=false;
                    }
                }

                // 坐标提取判断：
                // 世界坐标(三维空间): worldLandmarks
                // 归一化图像坐标(相对于画面): imageLandmarks
                if(useWorldLandmarks)
                {
                    var worldLandmarks=currentResult.handWorldLandmarks[handIndex].landmarks;
                    // A list with fewer than 21 points is skipped, leaving that side undetected
                    // and zeroed.
                    if(worldLandmarks!=null&&worldLandmarks.Count>=21)
                    {
                        if(isLeftMaybe==true)
                        {
                            packet.leftDetected=true;
                            CopyLandmarks(worldLandmarks,leftLandmarks);
                        }
                        else if(isLeftMaybe==false)
                        {
                            packet.rightDetected=true;
                            CopyLandmarks(worldLandmarks,rightLandmarks);
                        }
                    }
                }
                else
                {
                    // Normalized landmarks give x and y relative to the image width and height,
                    // and z as a relative depth.
                    var imageLandmarks=currentResult.handLandmarks[handIndex].landmarks;
                    if(imageLandmarks!=null&&imageLandmarks.Count>=21)
                    {
                        if(isLeftMaybe==true)
                        {
                            packet.leftDetected=true;
                            CopyLandmarks(imageLandmarks,leftLandmarks);
                        }
                        else if(isLeftMaybe==false)
                        {
                            packet.rightDetected=true;
                            CopyLandmarks(imageLandmarks,rightLandmarks);
                        }
                    }
                }
            }

            // 打包后立即交给接收器
            receiver.InjectPacket(packet);
            // Mirrors the same packet into the Vector3 cache read by TryGetLatestHands.
            UpdateLatestHands(packet);
        }

        // 组件销毁时停止运行并释放资源
        void OnDestroy()
        {
            StopRunner();
        }

        /// <summary>
        /// Stops the coroutine first so it no longer takes pool frames or submits images, then
        /// disposes the pool, stops the image source and closes the task.
        /// </summary>
        void StopRunner()
        {
            if(runCoroutine!=null)
            {
                StopCoroutine(runCoroutine);
            }
            runCoroutine=null;

            textureFramePool?.Dispose();
            textureFramePool=null;

            // ImageSourceProvider.ImageSource is shared, so this stops the source for every other
            // script that uses it.
            ImageSourceProvider.ImageSource?.Stop();
            taskApi?.Close();
            taskApi=null;
        }

        // 内部方法：处理从 MediaPipe 引擎吐出的详细数据帧
        void OnHandLandmarkDetectionOutput(HandLandmarkerResult result,Mediapipe.Image image,long timestamp)
        {
            // In IMAGE and VIDEO modes the result passed in is the loop's reusable buffer, so it
            // is cloned rather than stored by reference.
            lock(resultLock)
            {
                result.CloneTo(ref latestResult);
                hasResult=true;
            }
        }

        // 清空浮点数组
        static void ClearLandmarks(float[] dst)
        {
            for(int i=0;i<dst.Length;i++)
            {
                dst[i]=0f;
            }
        }

        // 拷贝 (List -> Float[]) 用于相对归一化坐标(NormalizedLandmark)
        static void CopyLandmarks(List<NormalizedLandmark> src,float[]dst)
        {
            // Reads exactly 21 points, so callers check Count >= 21 first; point i fills dst[3i]
            // to dst[3i+2], so point 4 goes to indices 12, 13 and 14.
            for(int i=0;i<21;i++)
            {
                int o=i*3;
                var p=src[i];
                dst[o]=p.x;
                dst[o+1]=p.y;
                dst[o+2]=p.z;
            }
        }

        // 拷贝 (List -> Float[]) 用于世界坐标(Landmark)
        static void CopyLandmarks(List<Landmark> src,float[]dst)
        {
            // Same layout as the normalized overload, filled from world-space Landmark values.
            for(int i=0;i<21;i++)
            {
                int o=i*3;
                var p=src[i];
                dst[o]=p.x;
                dst[o+1]=p.y;
                dst[o+2]=p.z;
            }
        }

        // 用于判断当前识别出来的是“左手”还是“右手”
        static bool?GetIsLeft(HandLandmarkerResult result,int index)
        {
            // Returns null when handedness is missing or shorter than the hand list, or when the
            // entry has no categories; only the top category is compared.
            if(result.handedness==null||index>=result.handedness.Count)
                return null;

            var h=result.handedness[index];
            if(h.categories==null||h.categories.Count==0)
                return null;

            string name=h.categories[0].categoryName;
            // The comparison is exact, so any other label also gives null.
            if(name=="Left")
                return true;
            if(name=="Right")
                return false;

            return null;
        }

        // 同步保存最新的坐标缓存
        void UpdateLatestHands(HandPacket packet)
        {
            // Values are copied into latestLeft and latestRight, so the Vector3 arrays change only
            // while handLock is held.
            lock(handLock)
            {
                latestLeftDetected=packet.leftDetected;
                latestRightDetected=packet.rightDetected;
                CopyToVector3(packet.leftLandmarks,latestLeft);
                CopyToVector3(packet.rightLandmarks,latestRight);
            }
        }

        // 数组转换：(float[] -> Vector3[]) 以便在 Unity Gizmos 中画图
        static void CopyToVector3(float[]src,Vector3[]dst)
        {
            if(src==null||dst==null)
                return;

            // With 63 floats and 21 slots, this converts min(21, 63 / 3) = 21 points; any
            // remaining slots are zeroed.
            int count=Mathf.Min(dst.Length,src.Length/3);
            for(int i=0;i<count;i++)
            {
                int o=i*3;
                dst[i]=new Vector3(src[o],src[o+1],src[o+2]);
            }

            for(int i=count;i<dst.Length;i++)
            {
                dst[i]=Vector3.zero;
            }
        }

        // 供需要手部数据的其他脚本随时调用
        public bool TryGetLatestHands(out Vector3[]left,out Vector3[]right,out bool leftDetected,out bool rightDetected)
        {
            // These are the internal arrays, not copies, so their contents can change on the next
            // Update once the lock is released.
            lock(handLock)
            {
                left=latestLeft;
                right=latestRight;
                leftDetected=latestLeftDetected;
                rightDetected=latestRightDetected;
                // True when at least one hand was detected; the out values are set either way.
                return leftDetected||rightDetected;
            }
        }

        // 寻找运行必不可少的环境单例
        Bootstrap FindBootstrap()
        {
            // An existing Bootstrap anywhere in the scene is used before creating one.
            var bootstrapInScene=FindFirstObjectByType<Bootstrap>();
            if(bootstrapInScene!=null)
            {
                return bootstrapInScene;
            }

            if(!createBootstrapIfMissing)
                return null;

            // 如果找不到，从 Resources 加载预制体并实例化
            var bootstrapPrefab=Resources.Load<GameObject>("Bootstrap");
            if(bootstrapPrefab==null)
                return null;

            var instance=Instantiate(bootstrapPrefab);
            instance.name="Bootstrap";
            // Kept across scene loads, so a later search finds this instance instead of creating
            // another.
            DontDestroyOnLoad(instance);
            return instance.GetComponent<Bootstrap>();
        }

        // 获取以 ms 为单位的毫秒级时间戳
        long GetCurrentTimestampMillisec()
        {
            // realtimeSinceStartup ignores timeScale, so pausing the game does not stall the
            // timestamps sent to MediaPipe.
            return (long)(Time.realtimeSinceStartup*1000);
        }
    }
}
