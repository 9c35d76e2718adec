// Stand-in for the game's Wwise bindings (no sound engine here): bank loading parses the BKHD header, posted events are recorded.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public enum AKRESULT { AK_Success = 1, AK_Fail = 2, AK_InvalidFile = 7, AK_InvalidParameter = 31, AK_BankAlreadyLoaded = 68 }

public class AkGameObj : UnityEngine.MonoBehaviour { }

public static class AkSoundEngine
{
    static readonly List<uint> loaded = new List<uint>();
    static uint nextPlayingId;
    public static IReadOnlyCollection<uint> LoadedBanks => loaded;
    public static List<(string eventName, UnityEngine.GameObject gameObject)> Posted { get; } = new List<(string, UnityEngine.GameObject)>();

    public static AKRESULT LoadBankMemoryCopy(IntPtr inMemoryBankPtr, uint inMemoryBankSize, out uint outBankID)
    {
        outBankID = 0;
        if (inMemoryBankPtr == IntPtr.Zero) return AKRESULT.AK_InvalidParameter;
        if (inMemoryBankSize < 16) return AKRESULT.AK_InvalidFile;
        var head = new byte[16];
        Marshal.Copy(inMemoryBankPtr, head, 0, 16);
        if (head[0] != 'B' || head[1] != 'K' || head[2] != 'H' || head[3] != 'D') return AKRESULT.AK_InvalidFile;
        // Unlike the real sound engine, nothing past these 16 header bytes is read or checked, and
        // no bank content is loaded; only the ID is kept in the loaded list.
        outBankID = (uint)(head[12] | head[13] << 8 | head[14] << 16 | head[15] << 24);
        if (loaded.Contains(outBankID)) return AKRESULT.AK_BankAlreadyLoaded;
        loaded.Add(outBankID);
        return AKRESULT.AK_Success;
    }

    public static uint PostEvent(string eventName, UnityEngine.GameObject gameObject)
    {
        if (string.IsNullOrEmpty(eventName)) return 0;
        Posted.Add((eventName, gameObject));
        return ++nextPlayingId;
    }
}
