/*
 * Receives face packets as UTF-8 JSON over UDP on a background thread and moves a head transform
 * by how far the packet position has moved since the first valid packet. The receive thread keeps
 * only the latest parsed packet under a lock. Each frame, Update calibrates once, then scales the
 * per-axis difference, adds a fixed offset and eases the head toward base plus offset. Other
 * scripts can read the same latest packet through the provider interface or replace the base
 * position at any time.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace FaceTracking
{
    // 实现了IFacePacketProvider的获取数据接口，方便外部脚本直接读取
    public class HeadFaceTracker : MonoBehaviour,IFacePacketProvider
    {
        [Header("Target")]
        public Transform head; // 绑定的头部物体

        [Header("UDP")]
        public int port = 5052; // 监听端口
        public bool zeroOnStart = true; // 开始时是否重置原点
        /// <summary>
        /// Only read when zeroOnStart is true: the head's position at calibration becomes the base,
        /// otherwise the world origin does.
        /// </summary>
        public bool useHeadAsZero = true; // 相对于当前头部位置做偏移

        [Header("Position Mapping")]
        public Vector3 positionScale = new Vector3(0.4f,0.4f,0.6f); // 位置缩放倍数
        public Vector3 positionOffset = Vector3.zero; // 位置偏移
        public float positionSmooth = 10f; // 平滑度
        /// <summary>
        /// Overwritten on each frame that has a valid packet; it holds the scaled offset plus
        /// positionOffset before smoothing, not the head's actual displacement.
        /// </summary>
        public Vector3 currentOffset; // 实时记录当前偏移量

        [Header("Provider")]
        public bool provideLatestPacket = true; // 是否允许外部读取数据

        UdpClient client;
        Thread thread;
        volatile bool running;
        volatile FacePacket latest;
        readonly object locker=new object();

        bool calibrated;
        Vector3 originPos;
        Vector3 basePosition;

        void Start()
        {
            if(head==null)head=transform;
            // Serves as the base until the first packet arrives, and afterwards too if zeroOnStart
            // is false.
            basePosition=head.position;
            client=new UdpClient(port);
            running=true;
            thread=new Thread(ReceiveLoop);
            thread.IsBackground=true;
            thread.Start();
        }

        void ReceiveLoop()
        {
            IPEndPoint endPoint=new IPEndPoint(IPAddress.Any,port);
            while(running)
            {
                try
                {
                    // Malformed JSON, and the exception raised when OnDestroy closes the socket,
                    // are both swallowed by the empty catch.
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

            // 必须要有人脸(hasFace)和位置数据(pos)
            if(packet==null||!packet.hasFace||packet.pos==null||packet.pos.Length<3)
                return;

            if(head==null)
                return;

            // 第一次记录相机原点
            if(!calibrated)
            {
                // Only the first three values of pos are used; any further elements are ignored.
                originPos=new Vector3(packet.pos[0],packet.pos[1],packet.pos[2]);
                if(zeroOnStart)
                {
                    basePosition=useHeadAsZero ? head.position : Vector3.zero;
                }
                calibrated=true;
            }

            // 脸部位置与初始位置的差值
            // 要取负是因为摄像头坐标系和Unity中镜子视角的方向相反
            float x=(originPos.x-packet.pos[0])*positionScale.x;
            // With scale 0.4, a face moving from y 0.50 to 0.30 gives (0.50 - 0.30) * 0.4 = 0.08.
            float y=(originPos.y-packet.pos[1])*positionScale.y;
            // z方向这里使用的是直接相减，可能会导致靠近摄像头时物体反方向移动，具体取决于坐标系
            float z=(packet.pos[2]-originPos.z)*positionScale.z;

            currentOffset=new Vector3(x,y,z)+positionOffset;

            // 最终位置 = 原始位置 + 偏移量
            Vector3 targetPosition=basePosition+currentOffset;

            // 平滑移动
            float s=positionSmooth>0f ? 1f-Mathf.Exp(-positionSmooth*Time.deltaTime) : 1f;
            // s = 1 - e^(-positionSmooth * dt); at 10 and 60 fps, about 15% of the remaining
            // distance is covered each frame.
            head.position=Vector3.Lerp(head.position,targetPosition,s);
        }

        // 其他脚本可以调用的函数：重设头部基准位置，可选立即移动到该位置
        public void SetBasePosition(Vector3 position,bool snapToPosition)
        {
            // The next Update aims at this base plus currentOffset, so without snapping the head
            // glides there with the usual smoothing.
            basePosition=position;
            if(snapToPosition && head!=null)
            {
                head.position=position;
            }
        }

        // 接口实现：供外部获取最新数据
        public bool TryGetLatestPacket(out FacePacket packet)
        {
            packet=null;
            if(!provideLatestPacket)
            {
                return false;
            }

            lock(locker)
            {
                packet=latest;
            }
            // A packet is returned even when its hasFace is false, so callers check that
            // themselves.
            return packet!=null;
        }

        void OnDestroy()
        {
            running=false;
            try{client?.Close();}catch{}
            try{thread?.Join(100);}catch{}
        }
    }
}
