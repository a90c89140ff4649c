/*
 * Declares a COM shortcut interface whose properties travel as BSTR strings: FullName can only be
 * read, IconLocation and TargetPath can be read and written, and Save takes no arguments and
 * returns nothing.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// ComImport with TypeIdentifier and this Guid lets this local declaration stand for the COM
    /// interface of that identifier; DefaultMember makes FullName the default member.
    /// </summary>
    [TypeIdentifier, ComImport, DefaultMember("FullName"), Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    public interface IWshShortcut
    {
        [DispId(0)]
        string FullName { [DispId(0), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(1003)]
        string IconLocation { [DispId(1003), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1003), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(1005)]
        string TargetPath { [DispId(1005), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1005), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x7d1), MethodImpl(MethodImplOptions.InternalCall)]
        void Save();
    }
}
