/*
 * Sequential structs whose field order follows the Win32 MSG and POINT records, so they can be
 * marshaled to native calls.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct MSG { public nint hwnd; public uint message; public nint wParam; public nint lParam; public uint time; public POINT pt; }
[StructLayout(LayoutKind.Sequential)]
internal struct POINT { public int X; public int Y; }
