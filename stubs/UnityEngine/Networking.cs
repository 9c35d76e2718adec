// Stand-in for UNet (no network here): a settable server flag, and a writer and a reader that really serialize to and from bytes.
using System.IO;

namespace UnityEngine.Networking
{
    public static class NetworkServer { public static bool active { get; set; } }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream); }
        public void Write(int v) => w.Write(v);
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer)); }
        public int ReadInt32() => r.ReadInt32();
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}
