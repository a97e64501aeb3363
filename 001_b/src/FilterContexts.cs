using System.Runtime.InteropServices;

/// <summary>
/// The filter context block WebSession fills: 15 ints, 60 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 60)]
public struct _WPX_FILTER_CONTEXT
{
}

[StructLayout(LayoutKind.Sequential, Size = 60)]
public struct _HTTP_FILTER_CONTEXT
{
}
