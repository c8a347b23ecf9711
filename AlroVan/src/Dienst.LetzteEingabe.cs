/*
 * Declares a sequential-layout mirror of the Win32 LASTINPUTINFO structure: size field plus
 * last-input tick count.
 */
using System;
using System.Runtime.InteropServices;

namespace AlroVan;

internal sealed partial class Dienst : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }
}
