using System;
using System.Runtime.InteropServices;
using Windows.Graphics.Effects;

namespace ScreenBlur
{
    /// <summary>
    /// The Direct2D view of a composition effect description. It is not part of the Windows
    /// metadata, so it is declared here; the method order is the native vtable order.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("2FC57384-A068-44D7-A331-30982FCF7177")]
    public interface IGraphicsEffectD2D1Interop
    {
        [PreserveSig]
        int GetEffectId(out Guid id);

        [PreserveSig]
        int GetNamedPropertyMapping([MarshalAs(UnmanagedType.LPWStr)] string name,
            out uint index, out uint mapping);

        [PreserveSig]
        int GetPropertyCount(out uint count);

        [PreserveSig]
        int GetProperty(uint index, out IntPtr value);

        [PreserveSig]
        int GetSource(uint index, out IGraphicsEffectSource value);

        [PreserveSig]
        int GetSourceCount(out uint count);
    }
}
