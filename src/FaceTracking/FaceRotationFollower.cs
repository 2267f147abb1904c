/*
 * Receives face packets as UTF-8 JSON over UDP on a background thread and turns each packet's 4x4
 * matrix into a rotation for a target transform. The receive thread keeps only the newest parsed
 * packet under a lock, and Update reads it once per frame, so packets arriving between frames are
 * dropped. The first valid packet fixes the origin, and later packets are taken relative to it.
 * The relative rotation is scaled per Euler axis, offset, applied on top of the base rotation and
 * eased in.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace FaceTracking
{
    public class FaceRotationFollower : MonoBehaviour
    {
        [Header("Target")]
        public Transform target; // 跟随UDP数据旋转的物体
        
        [Header("UDP")]
        public int port = 5052; // 监听端口
        /// <summary>
        /// When true, the base rotation is re-read from the target when the first valid packet
        /// arrives, not kept from Start.
        /// </summary>
        public bool zeroOnStart = true; // 开始时是否将当前旋转作为原点（相对坐标系）

        [Header("Rotation")]
        public Vector3 rotationEulerMultiplier = new Vector3(1.2f, 1.2f, 1.1f); // 欧拉角乘子，简单放大旋转幅度
        public Vector3 rotationEulerOffset = Vector3.zero; // 欧拉角偏移修正
        /// <summary>
        /// Rate constant for exponential smoothing in Update; a value of 0 or below snaps straight
        /// to the target rotation.
        /// </summary>
        public float rotationSmooth = 10f; // 平滑度

        UdpClient client;
        Thread thread;
        volatile bool running;
        /// <summary>
        /// Holds only the most recent successfully parsed packet and stays null until one arrives.
        /// </summary>
        volatile FacePacket latest;
        readonly object locker=new object();

        /// <summary>
        /// Nothing here clears this flag, so the origin is captured once per component lifetime.
        /// </summary>
        bool calibrated;
        Quaternion originRotation;
        Quaternion baseRotation;

        void Start()
        {
            if(target==null)target=transform;
            baseRotation=target.rotation;
            client=new UdpClient(port);
            running=true;
            thread=new Thread(ReceiveLoop);
            thread.IsBackground=true;
            thread.Start();
        }

        // 独立的UDP接收线程
        void ReceiveLoop()
        {
            IPEndPoint endPoint=new IPEndPoint(IPAddress.Any,port);
            while(running)
            {
                try
                {
                    // Blocks until a datagram arrives. Malformed JSON, and the exception raised
                    // when OnDestroy closes the socket, are swallowed, and the loop re-checks
                    // running.
                    byte[] bytes=client.Receive(ref endPoint);
                    string json=Encoding.UTF8.GetString(bytes);
                    FacePacket packet=JsonUtility.FromJson<FacePacket>(json);
                    lock(locker)
                    {
                        latest=packet;
                    }
                }catch{}
            }
        }

        void Update()
        {
            FacePacket packet;
            lock(locker)
            {
                packet=latest;
            }

            // 校验数据合法性 (需要有m44矩阵数据)
            if(packet==null||!packet.hasFace||packet.m44==null||packet.m44.Length!=16)
                return;
            if(target==null)
                return;

            // 将接收到的4x4变换矩阵转换为旋转四元数
            Quaternion currentRotation=QuaternionFromM44(packet.m44);

            // 第一次收到数据时，记录当前的旋转为 原点
            if(!calibrated)
            {
                // Whatever pose the face has in the first valid packet becomes the neutral pose.
                originRotation=currentRotation;
                if(zeroOnStart)
                {
                    baseRotation=target.rotation;
                }
                calibrated=true;
            }

            // 脸部相对旋转 = 当前旋转 / 初始旋转
            Quaternion relativeRotation=currentRotation*Quaternion.Inverse(originRotation);
            Vector3 euler=relativeRotation.eulerAngles;
            // eulerAngles reports a tilt of -5 degrees as 355; this maps it back to -5 so the
            // multipliers scale small tilts rather than inflating 355.
            euler=new Vector3(
                NormalizeAngle(euler.x),
                NormalizeAngle(euler.y),
                NormalizeAngle(euler.z));
            euler=new Vector3(
                euler.x*rotationEulerMultiplier.x,
                euler.y*rotationEulerMultiplier.y,
                euler.z*rotationEulerMultiplier.z)+rotationEulerOffset;
            Quaternion correctedRelativeRotation=Quaternion.Euler(euler);

            // 最终设备旋转 = 原始物体朝向 * 相对脸部旋转
            Quaternion targetRotation=baseRotation*correctedRelativeRotation;

            // 平滑插值并应用到目标物体
            float s=rotationSmooth>0f ? 1f-Mathf.Exp(-rotationSmooth*Time.deltaTime) : 1f;
            // With rotationSmooth 10 at 60 fps, s = 1 - e^(-10/60) ≈ 0.15, so each frame covers
            // about 15% of the remaining angle whatever the frame rate.
            target.rotation=Quaternion.Slerp(target.rotation,targetRotation,s);
        }

        void OnDestroy()
        {
            running=false;
            try{client?.Close();}catch{}
            try{thread?.Join(100);}catch{}
        }

        // 从4x4矩阵转换出Unity四元数
        static Quaternion QuaternionFromM44(float[] m44)
        {
            // The matrix starts all zero, so all 16 cells are set; m44 is read row by row, with
            // m44[4*r + c] going to row r, column c.
            Matrix4x4 matrix=new Matrix4x4();
            matrix.m00=m44[0]; matrix.m01=m44[1]; matrix.m02=m44[2]; matrix.m03=m44[3];
            matrix.m10=m44[4]; matrix.m11=m44[5]; matrix.m12=m44[6]; matrix.m13=m44[7];
            matrix.m20=m44[8]; matrix.m21=m44[9]; matrix.m22=m44[10]; matrix.m23=m44[11];
            matrix.m30=m44[12]; matrix.m31=m44[13]; matrix.m32=m44[14]; matrix.m33=m44[15];
            return matrix.rotation;
        }

        /// <summary>
        /// Only values above 180 are shifted by 360; inputs from eulerAngles lie in 0 to 360, so
        /// results land in (-180, 180].
        /// </summary>
        static float NormalizeAngle(float angle)
        {
            if(angle>180f)
            {
                angle-=360f;
            }
            return angle;
        }
    }
}
