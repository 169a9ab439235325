/*
 * Turns text into WAV files through a native speech engine loaded into this process, and maps
 * human-readable voice names to the engine's voice IDs. TryRender first resolves the voice with
 * ResolveVoiceId, which checks a per-name cache, then speech-token registry entries, then the
 * engine's own voice list. It then initialises the engine through EnsureInit, which locates the
 * install directory, adds it to the DLL search path and calls jTTS_Init. The cache, the init flag
 * and the native calls share the single EngineLock, so synthesis and enumeration run one at a
 * time. Text and paths reach the engine as null-terminated code page 936 buffers, and Shutdown
 * clears the flag so a later call initialises again.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace VelneVik.Services;

/// <summary>
/// jTTS 5.0 进程内引擎（jTTS_ML.dll，P/Invoke）—— 离线合成 WAV。
///
/// 在宿主进程内 jTTS_Init 一次，PlayToFile 直接合成，切音色只是改配置 struct。
/// jTTS_Init 返回 1 表已初始化 → 视为可用。合成与枚举期间持 EngineLock（串行）。
/// 字符串按 ANSI（GBK）编码传入。
/// </summary>
public static class JttsVoiceEngine
{
    // --- 错误码 ---
    private const int ERR_NONE = 0;
    /// <summary>
    /// jTTS_Init returns this when the engine was already initialised, and EnsureInit counts it as
    /// success.
    /// </summary>
    private const int ERR_ALREADYINIT = 1;

    /// <summary>
    /// Format code passed to jTTS_PlayToFile to ask for WAV output.
    /// </summary>
    private const int FORMAT_WAV = 0;
    /// <summary>
    /// Used both for cfg.nCodePage and for the bytes ToGbk writes, so the engine decodes the
    /// buffers with the encoding they were built in.
    /// </summary>
    private const int CODEPAGE_GB = 936;
    private const int JTTS_VERSION4 = 4;

    private static readonly object EngineLock = new();
    /// <summary>
    /// Keys are trimmed names compared case-insensitively; an empty value records a name that
    /// failed to resolve, so that lookup is not repeated.
    /// </summary>
    private static readonly Dictionary<string, string> VoiceIdCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set only after jTTS_Init succeeds and cleared by Shutdown; EnsureInit reads it without the
    /// lock as a fast path.
    /// </summary>
    private static bool _initialized;
    private static string? _binDir;

    /// <summary>把策略里的人读音色名解析成 jTTS voice ID（如 "超强女声DFII"→"00080906"）。
    /// 解析不出返 null。结果（含未命中）按名缓存。</summary>
    public static string? ResolveVoiceId(string? voiceName)
    {
        if (string.IsNullOrWhiteSpace(voiceName)) return null;
        // Trimming makes " X " and "X" share one cache entry.
        var key = voiceName.Trim();
        lock (EngineLock)
        {
            // A cached empty string is an earlier miss and returns null without touching the
            // registry or the engine.
            if (VoiceIdCache.TryGetValue(key, out var cached))
                return string.IsNullOrEmpty(cached) ? null : cached;
        }
        // 1) SAPI token 注册表（<VoiceData> = 音色 ID）
        var id = FindVoiceIdFromSapiToken(key);
        // 2) 注册表没有 → 交给 jTTS 引擎按名匹配
        if (id == null && EnsureInit())
        {
            // 持 EngineLock（串行）—— FindVoiceIdByEnumeration（jTTS_GetVoiceCount /
            // jTTS_GetVoiceAttribute）是进程内引擎 P/Invoke，无并发保护。
            // VoiceIdCache 的访问各自用锁，不嵌套 → 无死锁。
            lock (EngineLock) { id = FindVoiceIdByEnumeration(key); }
        }
        // Misses are stored as "" because the value type is non-nullable; nothing removes entries,
        // so a name that missed stays unresolved for the life of the process.
        lock (EngineLock) { VoiceIdCache[key] = id ?? ""; }
        return id;
    }

    /// <summary>把 text 用 voiceName 指定的音色合成到 wavPath（WAV）。
    /// 引擎/音色不可用返 false（调用方回退到 SAPI 路径）。</summary>
    public static bool TryRender(string text, string? voiceName, int volume, int rate, string wavPath)
    {
        try
        {
            // Blank text fails before any registry or engine work.
            if (string.IsNullOrWhiteSpace(text)) return false;
            var voiceId = ResolveVoiceId(voiceName);
            if (voiceId == null) return false;
            // Still needed when the registry supplied the ID, because that path never initialises
            // the engine.
            if (!EnsureInit()) return false;

            // 合成期间持 EngineLock（串行化）。音色解析已在锁外完成（ResolveVoiceId 里）。
            lock (EngineLock)
            {
                // 取当前配置（失败则用默认），再覆盖音色 / 速度 / 音量 / 音调。
                if (Native.jTTS_Get(out var cfg) != ERR_NONE)
                {
                    // Fallback when jTTS_Get fails: only the reserved array is set, every other
                    // field starts at zero and the ones below are filled in.
                    cfg = new JttsConfig { nReserved = new short[12] };
                }
                // These six fields are overwritten on every call, so values left by jTTS_Get or an
                // earlier render never carry over for them.
                cfg.wVersion = JTTS_VERSION4;
                cfg.nCodePage = CODEPAGE_GB;
                cfg.szVoiceID = voiceId;
                cfg.nSpeed = MapRateToSpeed(rate);
                // Example: 50 gives 4.5, which Math.Round's default to-even rounding turns into 4;
                // 100 gives 9; 150 is clamped to 100 and also gives 9.
                cfg.nVolume = (short)Math.Round(Math.Clamp(volume, 0, 100) / 100.0 * 9.0); // 0..100 → 0..9
                cfg.nPitch = 0;
                // The by-value array field needs a non-null 12-element array before the struct is
                // marshalled by ref.
                cfg.nReserved ??= new short[12];

                var dir = Path.GetDirectoryName(wavPath);
                // Creates the output folder so the engine can write there; a bare file name has no
                // directory and skips this.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // ToGbk encodes with code page 936, the one set in cfg. Both buffers must be
                // freed in the finally block, even when PlayToFile fails.
                var textPtr = ToGbk(text);
                var wavPtr = ToGbk(wavPath);
                try
                {
                    // Any non-zero return counts as failure; the finally block still frees both
                    // buffers when this returns.
                    if (Native.jTTS_PlayToFile(textPtr, wavPtr, FORMAT_WAV, ref cfg, 0, IntPtr.Zero, 0) != ERR_NONE)
                        return false;
                }
                finally
                {
                    Marshal.FreeHGlobal(textPtr);
                    Marshal.FreeHGlobal(wavPtr);
                }
            }

            // Success means a non-empty file exists at wavPath, not just a zero return from
            // jTTS_PlayToFile.
            return File.Exists(wavPath) && new FileInfo(wavPath).Length > 0;
        }
        catch (Exception)
        {
            // Any exception, including a failure to load the native DLL, becomes false so the
            // caller can fall back.
            return false;
        }
    }

    /// <summary>rate≤0 → 速度 5+rate，夹在 [0,5]；rate&gt;0 → 5+⌈rate×0.4⌉，夹在 [5,9]。
    /// jTTS 速度"越高越快"。</summary>
    private static short MapRateToSpeed(int rate)
    {
        // Example: rate -3 gives speed 2, rate -10 is clamped to 0, rate 0 gives 5.
        if (rate <= 0)
            return (short)Math.Clamp(5 + rate, 0, 5);
        // Example: rate 3 gives ceil(1.2) = 2, so speed 7; rate 10 gives 9; rate 20 gives 13,
        // clamped to 9.
        return (short)Math.Clamp(5 + (int)Math.Ceiling(rate * 4.0 / 10.0), 5, 9);
    }

    // ----------------------------------------------------------------
    // 生命周期
    // ----------------------------------------------------------------
    public static void Shutdown()
    {
        // Taking the lock keeps the engine from ending while a render or an enumeration holds it.
        lock (EngineLock)
        {
            if (!_initialized) return;
            // Errors from jTTS_End are swallowed and the flag is cleared anyway.
            try { Native.jTTS_End(); } catch { /* best-effort */ }
            _initialized = false;
        }
    }

    /// <summary>
    /// Double-checked initialisation: once initialised it returns at once, otherwise it re-checks
    /// under the lock so one thread runs jTTS_Init. Failure is not recorded, so every later call
    /// repeats the directory search and init.
    /// </summary>
    private static bool EnsureInit()
    {
        if (_initialized) return true;
        lock (EngineLock)
        {
            if (_initialized) return true;
            try
            {
                // Without an install directory the native DLL is never loaded and the engine
                // counts as unavailable.
                _binDir = FindBinDir();
                if (_binDir == null) return false; // 未装 jTTS Desktop
                // 加入 DLL 搜索路径（依赖 DLL 与 voice 子 DLL）。
                Native.SetDllDirectory(_binDir);
                // 不传 libpath：jTTS_ML.dll 已在 DLL 搜索路径里。
                var ret = Native.jTTS_Init(null, null);
                if (ret == ERR_NONE || ret == ERR_ALREADYINIT) { _initialized = true; return true; }
                return false;
            }
            catch (Exception)
            {
                // Covers native load errors thrown from the P/Invoke calls, reported as not
                // available.
                return false;
            }
        }
    }

    // ----------------------------------------------------------------
    // 音色 ID 查找
    // ----------------------------------------------------------------

    /// <summary>从 SAPI 注册表（32 / 64 位视图）按 token 名查找；<VoiceData> = jTTS 音色 ID。</summary>
    private static string? FindVoiceIdFromSapiToken(string voiceName)
    {
        try
        {
            // Searches both registry views and both token paths; the first token whose key name
            // matches and has non-empty VoiceData wins.
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                using var rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                foreach (var path in new[]
                {
                    @"SOFTWARE\Microsoft\Speech\Voices\Tokens",
                    @"SOFTWARE\WOW6432Node\Microsoft\Speech\Voices\Tokens",
                })
                {
                    using var tokens = rk.OpenSubKey(path);
                    if (tokens == null) continue;
                    foreach (var sub in tokens.GetSubKeyNames())
                    {
                        // Compares against the token's key name, case-insensitively, not against
                        // any display name inside it.
                        if (!sub.Equals(voiceName, StringComparison.OrdinalIgnoreCase)) continue;
                        using var tok = tokens.OpenSubKey(sub);
                        var vd = tok?.GetValue("VoiceData")?.ToString();
                        if (!string.IsNullOrEmpty(vd)) return vd;
                    }
                }
            }
        }
        catch { /* ignore */ }
        // Both a registry error and no match end here with null.
        return null;
    }

    /// <summary>注册表里没有的音色：枚举引擎内音色，按名匹配返 ID。</summary>
    private static string? FindVoiceIdByEnumeration(string voiceName)
    {
        try
        {
            // Runs only under EngineLock, which ResolveVoiceId takes before calling this.
            var count = Native.jTTS_GetVoiceCount();
            for (int i = 0; i < count; i++)
            {
                // Voices whose attributes cannot be read, or that have no ID, are skipped.
                if (Native.jTTS_GetVoiceAttribute(i, out var attr) != ERR_NONE) continue;
                if (string.IsNullOrEmpty(attr.szVoiceID)) continue;
                // 名称或 ID 相同，或传入名包含引擎音色名（撞名时取首个）。
                if (voiceName.Equals(attr.szName, StringComparison.OrdinalIgnoreCase) ||
                    attr.szVoiceID.Equals(voiceName, StringComparison.OrdinalIgnoreCase) ||
                    voiceName.Contains(attr.szName, StringComparison.OrdinalIgnoreCase))
                    return attr.szVoiceID;
            }
        }
        catch { /* ignore */ }
        return null;
    }

    // ----------------------------------------------------------------
    // 定位 jTTS Desktop 安装目录
    // ----------------------------------------------------------------
    private static string? FindBinDir()
    {
        try
        {
            // An InstallPath from either key in either view is used only if that directory exists.
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                using var rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                foreach (var path in new[]
                {
                    @"SOFTWARE\SinoVoice\jTTS4_Professional",
                    @"SOFTWARE\WOW6432Node\SinoVoice\jTTS4_Professional",
                })
                {
                    using var k = rk.OpenSubKey(path);
                    var install = k?.GetValue("InstallPath")?.ToString();
                    if (!string.IsNullOrEmpty(install) && Directory.Exists(install))
                        return install;
                }
            }
        }
        catch { /* ignore */ }
        // 兜底：常见默认安装路径。
        foreach (var d in new[]
        {
            @"C:\Program Files (x86)\SinoVoice\jTTS 5.0 Desktop\Bin",
            @"C:\Program Files\SinoVoice\jTTS 5.0 Desktop\Bin",
            @"C:\Program Files (x86)\SinoVoice\jTTS 5.0 Desktop\bin",
        })
        {
            // The fallback folders are checked in the order listed and the first that exists is
            // used.
            if (Directory.Exists(d)) return d;
        }
        return null;
    }

    // ----------------------------------------------------------------
    // ANSI（GBK）编码串助手
    // ----------------------------------------------------------------
    private static IntPtr ToGbk(string s)
    {
        // 按 GBK 编码（不随系统 ANSI 代码页变化），以 0 结尾。
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // Code page 936 is only available once the code-pages provider is registered; the appended
        // "\0" terminates the C string, so "ab" becomes 3 bytes.
        var bytes = System.Text.Encoding.GetEncoding(CODEPAGE_GB).GetBytes(s + "\0");
        // The caller owns this block and must release it with Marshal.FreeHGlobal, as TryRender
        // does.
        var ptr = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, ptr, bytes.Length);
        return ptr;
    }

    // ----------------------------------------------------------------
    // 结构体
    // ----------------------------------------------------------------
    [StructLayout(LayoutKind.Sequential)]
    private struct JttsConfig
    {
        /// <summary>
        /// Field order and sizes must match the native config struct, because it crosses by ref in
        /// jTTS_Get and jTTS_PlayToFile.
        /// </summary>
        public ushort wVersion;
        public ushort nCodePage;
        /// <summary>
        /// Fixed 40-character inline buffer; a longer voice ID is cut off when marshalled, leaving
        /// room for the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
        public string szVoiceID;
        public short nDomain;
        public short nPitch;
        public short nVolume;
        public short nSpeed;
        public short nPuncMode;
        public short nDigitMode;
        public short nEngMode;
        public short nTagMode;
        public short nTryTimes;
        public int bLoadBalance;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public short[] nReserved;
    }

    /// <summary>
    /// Filled by jTTS_GetVoiceAttribute; FindVoiceIdByEnumeration reads only szName and szVoiceID.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct JttsVoiceAttribute
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
        public string szVoiceID;
        public short nGender;
        public short nAge;
        public uint dwDomainArray;
        public uint nLanguage;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szVendor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szDLLName;
        public uint dwVersionMS;
        public uint dwVersionLS;
    }

    // ----------------------------------------------------------------
    // P/Invoke —— jTTS_ML.dll（StdCall）+ kernel32！SetDllDirectory
    // ----------------------------------------------------------------
    private static class Native
    {
        /// <summary>
        /// Adds the install folder to the process DLL search path so jTTS_ML.dll and the DLLs it
        /// depends on load from there.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SetDllDirectory(string? lpPathName);

        // jTTS_Init(libpath, serialNO)：传 libpath=null 则走 DLL 搜索路径。
        [DllImport("jTTS_ML.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int jTTS_Init(string? pszLibPath, string? pszSerialNO);

        [DllImport("jTTS_ML.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int jTTS_End();

        [DllImport("jTTS_ML.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int jTTS_GetVoiceCount();

        [DllImport("jTTS_ML.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int jTTS_GetVoiceAttribute(int nIndex, out JttsVoiceAttribute pAttribute);

        /// <summary>
        /// Copies the engine's current configuration into the struct; TryRender uses it as the base
        /// before overriding fields.
        /// </summary>
        [DllImport("jTTS_ML.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int jTTS_Get(out JttsConfig pConfig);

        [DllImport("jTTS_ML.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int jTTS_Set(ref JttsConfig pConfig);

        // jTTS_PlayToFile(pcszText, pcszFileName, nFormat, pConfig, dwFlag, lpfnCallback, dwUserData)
        // pcszText / pcszFileName 为 GBK 编码指针（ToGbk）。
        [DllImport("jTTS_ML.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int jTTS_PlayToFile(IntPtr pcszText, IntPtr pcszFileName,
            uint nFormat, ref JttsConfig pConfig, uint dwFlag, IntPtr lpfnCallback, uint dwUserData);
    }
}
