using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ZalnoBex.Helpers;

[SupportedOSPlatform("MacOS")]
public static class MacCatalystGroupsHelper
{
    // https://developer.apple.com/library/archive/documentation/System/Conceptual/ManPages_iPhoneOS/man3/getpwuid.3.html
    // https://developer.apple.com/library/archive/documentation/System/Conceptual/ManPages_iPhoneOS/man3/getgrouplist.3.html
    private static class Libc
    {
        [DllImport("libc")]
        public static extern uint getuid();

        // `struct passwd *getpwuid(uid_t uid);`
        [DllImport("libc")]
        public static extern nint getpwuid(uint uid);

        // `int getgrouplist(const char *, gid_t, gid_t *, int *);`
        [DllImport("libc", CharSet = CharSet.Ansi)]
        public static extern int getgrouplist(string user, uint group, [Out] uint[] list, ref int count);

        // `struct group *getgrnam(const char *name);`
        [DllImport("libc", CharSet = CharSet.Ansi)]
        public static extern nint getgrnam(string name);

        // `struct passwd` from <pwd.h>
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

        // `struct group` from <grp.h>
        public readonly struct Group
        {
            public readonly nint gr_name;
            public readonly nint gr_passwd;
            public readonly uint gr_gid;
            public readonly nint gr_mem;
        }
    }

    /// <summary>
    ///  Checks the membership of the current user in the specified group.
    /// </summary>
    /// <param name="groupName">The name of the group to check.</param>
    /// <returns>True if the current user is a member of the group, false otherwise.</returns>
    public static bool IsCurrentUserInGroup(string groupName)
    {
        // A missing group name yields a null pointer, treated as "not a member".
        var groupPtr = Libc.getgrnam(groupName);
        if (groupPtr == IntPtr.Zero)
        {
            return false;
        }

        // Only gr_gid is read; the struct must match the native layout field for field.
        var group = Marshal.PtrToStructure<Libc.Group>(groupPtr);
        // Membership is by group id, covering both the primary group and supplementary groups.
        return GetCurrentUserGroups().AsSpan().Contains(group.gr_gid);
    }

    /// <summary>
    ///  Gets the groups of the current user.
    ///  Uses `getpwuid` to get the user name and `getgrouplist` to get the groups.
    /// </summary>
    /// <returns>ArraySegment containing the group IDs.</returns>
    public static ArraySegment<uint> GetCurrentUserGroups()
    {
        var passwdPtr = Libc.getpwuid(Libc.getuid());
        if (passwdPtr == IntPtr.Zero)
        {
            return ArraySegment<uint>.Empty;
        }

        // read unmanaged struct we just got into managed one
        var passwd = Marshal.PtrToStructure<Libc.Passwd>(passwdPtr);
        // A record without a name cannot be passed to getgrouplist, so no groups are reported.
        if (passwd.pw_name == IntPtr.Zero)
        {
            return ArraySegment<uint>.Empty;
        }

        var unixUserName = Marshal.PtrToStringAnsi(passwd.pw_name);
        var gid = passwd.pw_gid;

        // this will try to get groups multiple times with growing buffer - 32, 64, 128... until it fits all groups
        for (var i = 0; i < 10; i++)
        {
            // Buffer sizes run 32, 64, 128 ... up to 16384; on success the count is updated to the
            // number of groups actually written.
            var count = 32 << i;
            var groups = new uint[count];
            // -1 means the buffer was too small; the count passed in is reset each round by the
            // new size.
            if (Libc.getgrouplist(unixUserName!, gid, groups, ref count) != -1)
            {
                return new ArraySegment<uint>(groups, 0, count);
            }
        }

        // If even the largest buffer fails, an empty list is returned, which reads as membership
        // in no group.
        return ArraySegment<uint>.Empty;
    }
}
