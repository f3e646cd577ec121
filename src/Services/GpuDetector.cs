using System.Runtime.InteropServices;

namespace MideVio.Services;

/// <summary>
/// Enumera los adaptadores de video del sistema vía DXGI, sin ffmpeg ni
/// dependencias externas ni COM pesado.
///
/// Existe por un problema concreto: FFmpeg enumera las GPUs Vulkan y le da a
/// cada adaptador un índice propio, no el índice que usa NVENC (cuda) ni el
/// que usa D3D11VA (dxgi). Para saber qué índice es el mismo adaptador en el
/// resto del pipeline, hay que preguntárselo al sistema.
/// </summary>
internal static class GpuDetector
{
    public sealed record GpuInfo(int Index, string Name, long DedicatedVramBytes, uint VendorId, bool IsSoftware)
    {
        public bool IsNvidia => VendorId == VendorNvidia;
        public bool IsIntel => VendorId == VendorIntel;
        public bool IsAmd => VendorId == VendorAmd || VendorId == VendorAmdAlt;
        /// <summary>
        /// Integer division truncates: 8589934592 bytes gives 8192 MB, and anything under 1 MiB
        /// gives 0.
        /// </summary>
        public int VramMb => (int)(DedicatedVramBytes / (1024L * 1024L));

        /// <summary>VRAM &lt; 1 GB: tarjetas integradas o máquinas virtuales.</summary>
        public bool IsDiscrete => !IsSoftware && VendorId != VendorMicrosoft && DedicatedVramBytes >= 1_000_000_000;

        public string Vendor => VendorId switch
        {
            VendorNvidia => "NVIDIA",
            VendorIntel => "Intel",
            VendorAmd or VendorAmdAlt => "AMD",
            VendorMicrosoft => "Microsoft",
            _ => $"0x{VendorId:X4}",
        };
        /// <summary>
        /// An adapter reporting 0 MB, which is common for shared-memory adapters, is shown without
        /// a size.
        /// </summary>
        public override string ToString() => VramMb > 0 ? $"{Index}: {Name} ({VramMb} MB)" : $"{Index}: {Name}";
    }

    private const uint VendorNvidia = 0x10DE;
    private const uint VendorIntel = 0x8086;
    private const uint VendorAmd = 0x1002;
    private const uint VendorAmdAlt = 0x1022;
    private const uint VendorMicrosoft = 0x1414;
    private const uint AdapterFlagSoftware = 2;

    /// <summary>
    /// Shared by every caller. Only a forced call, as in Describe, replaces it.
    /// </summary>
    private static List<GpuInfo> _cache;

    public static IReadOnlyList<GpuInfo> Enumerate(bool force = false)
    {
        if (_cache != null && !force) return _cache;

        var result = new List<GpuInfo>();
        IntPtr pFactory = IntPtr.Zero;
        try
        {
            var iid = typeof(IDXGIFactory1).GUID;
            if (CreateDXGIFactory1(ref iid, out pFactory) != 0 || pFactory == IntPtr.Zero)
            {
                // A failed factory caches an empty list, so later calls without force never retry.
                return _cache = result;
            }
            var factory = (IDXGIFactory1)Marshal.GetObjectForIUnknown(pFactory);
            for (uint i = 0; ; i++)
            {
                // Indices are contiguous from 0, so the first failure means there are no more
                // adapters.
                if (factory.EnumAdapters1(i, out IntPtr pAdapter) != 0 || pAdapter == IntPtr.Zero)
                    break;
                try
                {
                    var adapter = (IDXGIAdapter1)Marshal.GetObjectForIUnknown(pAdapter);
                    if (adapter.GetDesc1(out var desc) == 0)
                    {
                        result.Add(new GpuInfo(
                            Index: (int)i,
                            Name: (desc.Description ?? "").Trim(),
                            DedicatedVramBytes: (long)desc.DedicatedVideoMemory,
                            VendorId: desc.VendorId,
                            IsSoftware: (desc.Flags & AdapterFlagSoftware) != 0));
                    }
                    // The runtime wrapper holds its own reference and the out pointer holds
                    // another. Both are dropped: this line releases the wrapper and the finally
                    // releases the raw pointer.
                    Marshal.ReleaseComObject(adapter);
                }
                finally { Marshal.Release(pAdapter); }
            }
            Marshal.ReleaseComObject(factory);
        }
        catch { /* sin GPUs o DXGI no disponible */ }
        finally { if (pFactory != IntPtr.Zero) Marshal.Release(pFactory); }

        return _cache = result;
    }

    /// <summary>
    /// GPU a usar cuando el usuario pide automático. El adaptador físico (no
    /// el rasterizador de Microsoft, no software) con más VRAM dedicada; en
    /// caso de empate gana el de menor índice.
    /// </summary>
    public static int PickBestDeviceId()
    {
        var all = Enumerate();
        // OrderByDescending is stable, so adapters with equal VRAM keep enumeration order and the
        // lower index wins. If nothing qualifies, the result falls back to 0.
        var candidates = all.Where(g => !g.IsSoftware && g.VendorId != VendorMicrosoft)
                            .OrderByDescending(g => g.DedicatedVramBytes)
                            .ToList();
        return candidates.FirstOrDefault()?.Index ?? 0;
    }

    public static int ResolveDeviceId(int configured)
    {
        // A negative value means automatic.
        if (configured < 0)
            return PickBestDeviceId();
        var all = Enumerate();
        // With no adapters to check against, the configured index is passed through unchanged
        // rather than replaced with a guess.
        if (all.Count == 0)
            return configured;
        // An index that no longer exists, for example after a card is removed, falls back to the
        // automatic pick.
        if (!all.Any(g => g.Index == configured))
            return PickBestDeviceId();
        return configured;
    }

    /// <summary>GPU con ese índice, o null.</summary>
    public static GpuInfo Find(int index) => Enumerate().FirstOrDefault(g => g.Index == index);

    /// <summary>Todas las GPUs NVIDIA reales (sin la Microsoft Basic Render Driver).</summary>
    public static IReadOnlyList<GpuInfo> NvidiaAdapters() =>
        Enumerate().Where(g => g.IsNvidia).OrderByDescending(g => g.DedicatedVramBytes).ToList();

    /// <summary>
    /// NVIDIA: nvcuda.dll es el driver de la GPU (Game Ready o Studio); el
    /// CUDA Toolkit instala cudart / cublas, que no son necesarios solo para
    /// correr NVENC, CUVID ni whisper.cpp.
    /// </summary>
    public static bool HasNvidiaDriver() =>
        File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvcuda.dll"));

    public static string DetectedCudaRuntime()
    {
        var roots = new List<string>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.System),
        };
        var cudaPath = Environment.GetEnvironmentVariable("CUDA_PATH");
        if (!string.IsNullOrEmpty(cudaPath)) roots.Add(Path.Combine(cudaPath, "bin"));
        foreach (var root in roots)
        {
            try
            {
                if (!Directory.Exists(root)) continue;
                // Only the first match per root is reported. The system folder is searched before
                // CUDA_PATH\bin.
                var hit = Directory.EnumerateFiles(root, "cudart64_*.dll").FirstOrDefault();
                // "cudart64_12.dll" becomes "CUDA 12".
                if (hit != null) return Path.GetFileNameWithoutExtension(hit).Replace("cudart64_", "CUDA ");
            }
            catch { }
        }
        return null;
    }

    /// <summary>Resumen legible de los adaptadores detectados y del driver NVIDIA.</summary>
    public static string Describe()
    {
        // Forced so that the report reflects the current hardware. This also refreshes the cache
        // for every other caller.
        var gpus = Enumerate(force: true);
        var lines = new List<string>();
        if (gpus.Count == 0)
        {
            lines.Add("[gpu] DXGI no devolvió adaptadores.");
        }
        else
        {
            foreach (var g in gpus)
                lines.Add($"[gpu] #{g.Index} {g.Name} — {g.Vendor}, {g.VramMb} MB{(g.IsSoftware ? ", software" : "")}");
            lines.Add($"[gpu] automático elegiría el #{PickBestDeviceId()}");
        }
        lines.Add(HasNvidiaDriver()
            ? $"[gpu] driver NVIDIA presente (nvcuda.dll){(DetectedCudaRuntime() is { } c ? ", " + c + " toolkit instalado" : "")}"
            : "[gpu] sin driver NVIDIA — Whisper usará CPU");
        return string.Join(Environment.NewLine, lines);
    }

    // ---------------------------------------------------------------------
    // DXGI: interfaces COM a mano. El SDK de Windows (CsWinRT / DirectX headers)
    // trae estas definiciones pero arrastrarlo como dependencia por dos interfaces
    // es un precio excesivo; el layout está fijado desde DXGI 1.0 y no cambia.
    // ---------------------------------------------------------------------

    [ComImport]
    [Guid("770aae78-f26f-4dba-a829-253c83d1b387")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIFactory1
    {
        /// <summary>
        /// COM calls go through vtable slots by position, so every method stays declared in native
        /// order even if it is never called. Removing or reordering one makes EnumAdapters1 hit the
        /// wrong slot.
        /// </summary>
        void SetPrivateData(ref Guid name, uint dataSize, IntPtr data);
        void SetPrivateDataInterface(ref Guid name, IntPtr unknown);
        void GetPrivateData(ref Guid name, ref uint dataSize, IntPtr data);
        void GetParent(ref Guid riid, out IntPtr parent);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int EnumAdapters(uint index, out IntPtr adapter);
        void MakeWindowAssociation(IntPtr windowHandle, uint flags);
        void GetWindowAssociation(out IntPtr windowHandle);
        void CreateSwapChain(IntPtr device, IntPtr desc, out IntPtr swapChain);
        void CreateSoftwareAdapter(IntPtr module, out IntPtr adapter);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int EnumAdapters1(uint index, out IntPtr adapter);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        bool IsCurrent();
    }

    /// <summary>
    /// Slots are positional here too. GetDesc takes a bare IntPtr only to keep its slot, so that
    /// GetDesc1 lands in the right place.
    /// </summary>
    [ComImport]
    [Guid("29038f61-3839-4626-91fd-086879011a05")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIAdapter1
    {
        void SetPrivateData(ref Guid name, uint dataSize, IntPtr data);
        void SetPrivateDataInterface(ref Guid name, IntPtr unknown);
        void GetPrivateData(ref Guid name, ref uint dataSize, IntPtr data);
        void GetParent(ref Guid riid, out IntPtr parent);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int EnumOutputs(uint index, out IntPtr output);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int GetDesc(IntPtr desc);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int CheckInterfaceSupport(ref Guid name, out long umdVersion);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int GetDesc1(out DXGI_ADAPTER_DESC1 desc);
    }

    /// <summary>
    /// Field order and types must match the native DXGI_ADAPTER_DESC1 exactly, because the
    /// marshaller fills it byte by byte. Description is a fixed block of 128 UTF-16 chars, and the
    /// UIntPtr fields follow pointer size, so the layout differs between 32-bit and 64-bit
    /// processes. The LUID is two 4-byte halves, as natively, so a 32-bit process adds no padding
    /// before it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_ADAPTER_DESC1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public UIntPtr DedicatedVideoMemory;
        public UIntPtr DedicatedSystemMemory;
        public UIntPtr SharedSystemMemory;
        public uint AdapterLuidLowPart;
        public int AdapterLuidHighPart;
        public uint Flags;
    }

    [DllImport("dxgi.dll", ExactSpelling = true)]
    private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);
}
