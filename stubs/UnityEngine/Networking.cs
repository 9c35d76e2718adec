// Stand-in for UNet (no network here): a settable server/client flag, and a writer/reader pair that really serialize into bytes.
using System.IO;

namespace UnityEngine.Networking
{
    public static class NetworkServer { public static bool active { get; set; } }
    public static class NetworkClient { public static bool active { get; set; } }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream); }
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
        public void Write(byte v) => w.Write(v);
        public void Write(bool v) => w.Write(v);
        public void Write(int v) => w.Write(v);
        public void Write(uint v) => w.Write(v);
        public void Write(float v) => w.Write(v);
        public void Write(string v) => w.Write(v ?? "");
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public void Write(Quaternion v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); }
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer)); }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }
        public byte ReadByte() => r.ReadByte();
        public bool ReadBoolean() => r.ReadBoolean();
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public float ReadSingle() => r.ReadSingle();
        public string ReadString() => r.ReadString();
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}
