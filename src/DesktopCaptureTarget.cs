/*
 * Finds the DXGI adapter and output index pair for a display by creating a DXGI factory, walking
 * every adapter and each of its outputs, and comparing each output's device name with the given
 * name, ignoring case. Each COM object is released in a finally when its loop step ends, including
 * on the early return. If no output matches, an IOException is thrown.
 */
using System.Runtime.InteropServices;

namespace VideoWorkbench;

/// <summary>
/// The DXGI adapter and output index that ffmpeg's d3d11va device and ddagrab need for one display,
/// found by matching the output's device name with the Windows Forms screen name.
/// </summary>
internal sealed record DesktopCaptureTarget(int Adapter, int Output)
{
    internal static DesktopCaptureTarget Find(string displayDeviceName)
    {
        // Enumeration ends at the first failing index (DXGI_ERROR_NOT_FOUND past the last one).
        Guid id = typeof(IDXGIFactory1).GUID;
        // A failing HRESULT becomes an exception here, so the try block only starts with a valid
        // factory.
        Marshal.ThrowExceptionForHR(CreateDXGIFactory1(ref id, out IDXGIFactory1 factory));
        try
        {
            for (uint adapterIndex = 0; factory.EnumAdapters1(adapterIndex, out IDXGIAdapter1 adapter) >= 0; adapterIndex++)
            {
                try
                {
                    for (uint outputIndex = 0; adapter.EnumOutputs(outputIndex, out IDXGIOutput output) >= 0; outputIndex++)
                    {
                        try
                        {
                            output.GetDesc(out OutputDescription description);
                            // For example, adapter 1 with output 0 gives (1, 0). The finally
                            // blocks still release the output, the adapter and the factory on this
                            // return.
                            if (string.Equals(description.DeviceName, displayDeviceName, StringComparison.OrdinalIgnoreCase))
                                return new((int)adapterIndex, (int)outputIndex);
                        }
                        finally { Marshal.ReleaseComObject(output); }
                    }
                }
                finally { Marshal.ReleaseComObject(adapter); }
            }
        }
        finally { Marshal.ReleaseComObject(factory); }
        // Reached only after every output of every adapter was compared without a match.
        throw new IOException("没有找到所选显示器的画面采集输出，请重新选择显示器。");
    }

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid, out IDXGIFactory1 factory);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OutputDescription
    {
        /// <summary>
        /// DXGI_OUTPUT_DESC holds the name inline as 32 wide characters, and field order must match
        /// the native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public int Left, Top, Right, Bottom;
        /// <summary>
        /// The native BOOL is 4 bytes, so it is read as int.
        /// </summary>
        public int AttachedToDesktop;
        public int Rotation;
        public IntPtr Monitor;
    }

    // Only the methods used here are declared with their signatures; the others hold their
    // vtable slots in order.
    [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIFactory1
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        void EnumAdapters(); void MakeWindowAssociation(); void GetWindowAssociation(); void CreateSwapChain(); void CreateSoftwareAdapter();
        /// <summary>
        /// PreserveSig returns the HRESULT, so the loop can test for the end of the list instead of
        /// catching an exception.
        /// </summary>
        [PreserveSig] int EnumAdapters1(uint index, out IDXGIAdapter1 adapter);
    }

    [ComImport, Guid("29038f61-3839-4626-91fd-086879011a05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIAdapter1
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        [PreserveSig] int EnumOutputs(uint index, out IDXGIOutput output);
    }

    [ComImport, Guid("ae02eedb-c735-4690-8d52-5a8dc20213aa"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIOutput
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        /// <summary>
        /// Without PreserveSig, a failing HRESULT is thrown as an exception.
        /// </summary>
        void GetDesc(out OutputDescription description);
    }
}
