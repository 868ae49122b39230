// Stand-in for stdole.IUnknown of the OLE automation interop assembly (not part of this product):
// the NuGet package stdole has no IUnknown, so this declares the bare COM IUnknown interface.
using System.Runtime.InteropServices;

namespace stdole
{
    [ComImport]
    [Guid("00000000-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IUnknown
    {
    }
}
