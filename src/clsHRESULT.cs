/*
 * Turns a native HRESULT into a .NET exception, throwing for failure codes and returning quietly
 * on success.
 */
namespace Planet;

using System;
using System.Security.Permissions;
using System.Runtime.InteropServices;
public static class HRESULT
{
    [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
    public static void Check( int hr )
    {
        Marshal.ThrowExceptionForHR( hr );
    }
}
