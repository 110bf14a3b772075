/*
 * Declares COM interop shapes for UI Automation: the IRawElementProviderSimple interface with its
 * fixed COM identity and marshaling of pattern and property results, and a MSG struct laid out
 * like the Win32 message record.
 */
using System;
using System.Runtime.InteropServices;

namespace AjudaGuiada {
  [Guid("d6dd68d1-86fd-4332-8666-9abedea2d24c"),
   InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [ComVisible(true)]
  public interface IRawElementProviderSimple {
    int ProviderOptions { get; }
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object GetPatternProvider(int patternId);
    [return: MarshalAs(UnmanagedType.Struct)]
    object GetPropertyValue(int propertyId);
    IRawElementProviderSimple HostRawElementProvider {
      [return: MarshalAs(UnmanagedType.Interface)]
      get;
    }
  }

  public struct MSG {
    public IntPtr Window;
    public uint Message;
    public IntPtr WParam;
    public IntPtr LParam;
    public uint Time;
    public int X;
    public int Y;
    public uint Private;
  }
}
