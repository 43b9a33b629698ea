/*
 * Makes the current Windows user the owner of a file or folder tree. SetOwners uses IsOwner to
 * collect the paths whose owner SID differs from the user's, then tries to change them in-process
 * through SetOwner. If that throws, it launches Tool\FolderFixer.exe elevated and passes the user
 * SID, the root and the collected paths as command-line batches. On Unix it returns at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

namespace AllaTor.Util
{
	static class FileSystem
	{
        private const uint FILE_READ_DATA   = (0x0001) ;
        private const uint FILE_WRITE_DATA  = (0x0002) ;
        private const uint FILE_APPEND_DATA = (0x0004) ;
        private const uint FILE_DELETE      = (0x10000) ;

        /// <summary>
        /// Sequential layout of four 32-bit access masks in the order the native GENERIC_MAPPING
        /// declares them, so it can be passed by reference to AccessCheck.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct GENERIC_MAPPING
        {
            public UInt32 GenericRead;
            public UInt32 GenericWrite;
            public UInt32 GenericExecute;
            public UInt32 GenericAll;
        };

        [DllImport("advapi32.dll", EntryPoint = "AccessCheck", SetLastError = true)]
        private extern static bool AccessCheck(
            Byte[] pSecurityDescriptor,
            IntPtr ClientToken,
            UInt32 DesiredAccess,
            ref GENERIC_MAPPING GenericMapping,
            IntPtr PrivilegeSet,
            ref UInt32 PrivilegeSetLength,
            out UInt32 GrantedAccess,
            out bool AccessStatus );

        /// <summary>
        /// Skips paths the current process user already owns; the check uses the current identity,
        /// not userSid. SetAccessControl can throw when the owner may not be changed, and SetOwners
        /// relies on that throw to switch to the helper.
        /// </summary>
        private static void SetOwner(string path, SecurityIdentifier userSid)
        {
            if(IsOwner(path,null))
            {
                return;
            }
            
            if(Directory.Exists(path))
            {
                DirectoryInfo info = new DirectoryInfo(path);
                DirectorySecurity sec = info.GetAccessControl();
                sec.SetOwner(userSid);
                info.SetAccessControl(sec);
            }
            else if(File.Exists(path))
            {
                FileInfo info = new FileInfo(path);
                FileSecurity sec = info.GetAccessControl();
                sec.SetOwner(userSid);
                info.SetAccessControl(sec);
            }
        }

        /// <summary>
        /// Compares the owner SID string from the path's ACL with the identity's user SID; a null
        /// identity means the current user. For a path that is neither file nor folder, the owner
        /// side is null, so the result is false unless the identity has no user SID either.
        /// </summary>
        private static bool IsOwner(string path, WindowsIdentity? identity)
        {
            FileSystemSecurity? sec = null;
            identity = identity??WindowsIdentity.GetCurrent();
            IntPtr accessToken = identity.Token;
            if(File.Exists(path))
            {
                FileInfo info = new FileInfo(path);
                sec = info.GetAccessControl();
            }
            else if(Directory.Exists(path))
            {
                DirectoryInfo info = new DirectoryInfo(path);
                sec = info.GetAccessControl();
            }
            
            if(sec?.GetOwner(typeof(SecurityIdentifier))?.Value == identity.User?.Value)
            {
                return true;
            }
            
            return false;
        }
        
        public static void SetOwners(string path, bool recursive)
        {
            // Off Windows (Mono) new files belong to the user who makes them and there are no
            // ACLs to read, so there is no owner to fix.
            if( System.Environment.OSVersion.Platform == PlatformID.Unix )
            {
                return;
            }
            // A path that is neither file nor folder is ignored.
            if( Directory.Exists(path) || File.Exists(path) )
            {
                List<string> fails = new List<string>();
                WindowsIdentity current = WindowsIdentity.GetCurrent();
                bool allOk = true;
                // Walks depth-first: each entry not owned by current goes into fails before the
                // walk descends into it; files end the recursion because Directory.Exists is false
                // for them.
                void SubProc(string _path)
                {
                    if(Directory.Exists(_path))
                    {
                        var entries = Directory.EnumerateFileSystemEntries( _path );
                        foreach( var ent in entries ) {
                            if(!IsOwner(ent, current))
                            {
                                fails.Add( ent );
                                allOk = false;
                            }
                            SubProc(ent);
                        }
                    }
                }
                // The root is always added to fails, even when owned, so any fix also covers it;
                // allOk turns false only for a real mismatch.
                fails.Add( path );
                allOk &= IsOwner(path, current);
                if( recursive ) {
                    SubProc(path);
                }

                if(!allOk)
                {
                    SecurityIdentifier? currentUser = current.User;
                    if(currentUser != null)
                    {
                        try
                        {
                            // Stops at the first exception; the helper then receives every path in
                            // fails, including ones already changed before the throw.
                            foreach(string _path in fails)
                            {
                                SetOwner(_path, currentUser);
                            }
                        }
                        catch
                        {
                            // Each batch begins with -sid<user SID> and -p"<root>"; length tracks
                            // the joined text and counts one space per added argument.
                            List<string> args = new List<string>();
                            args.Add( $"-sid{currentUser.Value}" );
                            args.Add( $"-p\"{path}\"" );
                            List<string> batches = new List<string>();
                            int length = string.Join(' ', args).Length;
                            
                            void NewArgs()
                            {
                                args.Clear();
                                args.Add( $"-sid{currentUser.Value}" );
                                args.Add( $"-p\"{path}\"" );
                                length = string.Join(' ', args).Length;
                            }
                            
                            if( File.Exists( path ) )
                            {
                                string? parent = Path.GetDirectoryName( path );
                                if(parent != null) {
                                    string file = path;
                                    // For a single file, the helper gets the parent folder and the
                                    // full file path as one quoted argument.
                                    path = parent;
                                    NewArgs();
                                    args.Add($"\"{file}\"");
                                }
                            }
                            else
                            {
                                foreach( string _path in fails)
                                {
                                    if( _path == path ) {
                                        continue;
                                    }
                                    
                                    // Subpaths are passed relative to the root by dropping the
                                    // root and its separator. Example: root C:\Data and entry
                                    // C:\Data\a\b.txt give -s"a\b.txt".
                                    string arg = $"-s\"{_path.Substring( path.Length + 1 )}\"";
                                    // Keeps each command line at or below 32000 characters, under
                                    // the Windows limit of 32767: when the next argument would
                                    // pass that, the current batch is stored and a new one starts
                                    // with the -sid and -p prefix.
                                    if( length + arg.Length + 1 > 32000 )
                                    {
                                        batches.Add( string.Join( ' ', args ) );
                                        NewArgs();
                                    }
                                    args.Add( arg );
                                    length += arg.Length + 1;
                                }
                            }
                            
                            batches.Add( string.Join( ' ', args ) );
                            foreach(var arg in batches)
                            {
                                // UseShellExecute with the runas verb has Windows start the helper
                                // elevated behind a UAC prompt; batches run one after another,
                                // each waited on before the next starts.
                                ProcessStartInfo info = new ProcessStartInfo
                                {
                                    FileName = Path.Combine(
                                        Path.GetDirectoryName( System.Windows.Forms.Application.ExecutablePath ),
                                        "Tool\\FolderFixer.exe"
                                    ),
                                    UseShellExecute = true,
                                    Verb = "runas",
                                    Arguments = arg
                                };

                                using( Process? p = Process.Start( info ) )
                                {
                                    p?.WaitForExit();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delegates to SetOwners with the same arguments.
        /// </summary>
        public static DirectorySecurity? SetDirectoryAttributeFullACL( string path, bool recursive )
        {
            SetOwners( path, recursive );
            
            return null;
        }

        public static void RestoreACL( string path, bool recursive )
        {
        }
	}
}
