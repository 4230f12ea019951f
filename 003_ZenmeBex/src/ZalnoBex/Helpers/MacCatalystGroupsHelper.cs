/*
 * Answers user and group questions on macOS by calling the C library directly through P/Invoke. A
 * membership check resolves the group name to its numeric id and searches the current user's group
 * list. That list is built from the user's passwd entry by calling getgrouplist with a growing
 * buffer. Username lookup reads the name from the passwd entry for a given user id.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ZalnoBex.Helpers;

[SupportedOSPlatform("MacOS")]
public static class MacCatalystGroupsHelper
{
    /// <summary>
    /// Check if current user is in specific group
    /// </summary>
    /// <param name="groupName">Name of group to check</param>
    public static bool IsCurrentUserInGroup(string groupName)
    {
        var groupPtr    = Libc.getgrnam(groupName);
        // An unknown group name yields a null pointer, so the user is reported as not in that
        // group.
        if (groupPtr == IntPtr.Zero)
        {
            return false;
        }
        var group   = Marshal.PtrToStructure<Libc.Group>(groupPtr);
        var groupId = group.gr_gid;

        var userGroups = GetCurrentUserGroups().AsSpan();

        return userGroups.Contains(groupId);
    }
    
    /// <summary>
    /// Get Groups of current user
    /// </summary>
    public static ArraySegment<uint> GetCurrentUserGroups()
    {
        var pwdPtr  = Libc.getpwuid(Libc.getuid());
        if (pwdPtr == IntPtr.Zero)
        {
            return ArraySegment<uint>.Empty;
        }
        var pwd         = Marshal.PtrToStructure<Libc.Passwd>(pwdPtr);
        if (pwd.pw_name == IntPtr.Zero)
        {
            return ArraySegment<uint>.Empty;
        }
        var username    = Marshal.PtrToStringAnsi(pwd.pw_name);
        var groupId     = pwd.pw_gid;

        // Tries buffer sizes of 32, 64, 128 and so on, up to 16384 (32 << 9). A -1 return is taken
        // as too small, and the next, doubled size is tried. On success, getgrouplist writes the
        // real count into groupsMax, so the segment covers only filled entries.
        for (var i = 0; i < 10; i++)
        {
            var groupsMax   = 32 << i;
            var groupsBuf   = new uint[groupsMax];
            if (Libc.getgrouplist(username, groupId, groupsBuf, ref groupsMax) != -1)
            {
                return new ArraySegment<uint>(groupsBuf, 0, groupsMax);
            }
        }
        // After ten failed sizes the list is empty, so membership checks then return false.
        return ArraySegment<uint>.Empty;
    }

    public static string? GetUsername(uint userId)
    {
        // Returns null when no user has this id or the entry carries no name pointer.
        var pwdPtr  = Libc.getpwuid(userId);
        if (pwdPtr == IntPtr.Zero)
        {
            return null;
        }
        var pwd         = Marshal.PtrToStructure<Libc.Passwd>(pwdPtr);
        if (pwd.pw_name == IntPtr.Zero)
        {
            return null;
        }
        return Marshal.PtrToStringAnsi(pwd.pw_name);
    }
    
    /// <summary>
    /// libc methods
    /// </summary>
    static class Libc
    {
        [DllImport("libc", EntryPoint = "getuid")]
        public static extern uint getuid();
        
        [DllImport("libc", EntryPoint = "getpwuid")]
        public static extern nint getpwuid(uint uid);

        [DllImport("libc", EntryPoint = "getgrouplist", CharSet = CharSet.Ansi)]
        public static extern int getgrouplist(string user, uint group, uint[] list, ref int count);

        [DllImport("libc", EntryPoint = "getgrnam", CharSet = CharSet.Ansi)]
        public static extern nint getgrnam(string name);

        /// <summary>
        /// Field order and types must follow the C record layout, since PtrToStructure reads the
        /// fields by position. For example, gr_gid sits after two pointer fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public readonly struct Group
        {
            public readonly nint gr_name;
            public readonly nint gr_passwd;
            public readonly uint gr_gid;
            public readonly nint gr_mem;
        }

        [StructLayout(LayoutKind.Sequential)]
        public readonly struct Passwd
        {
            public readonly nint pw_name;
            public readonly nint pw_passwd;
            public readonly uint pw_uid;
            public readonly uint pw_gid;
            public readonly nint pw_gecos;
            public readonly nint pw_dir;
            public readonly nint pw_shell;
        }
    }
}
