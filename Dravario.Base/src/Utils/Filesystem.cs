/*
 * Wraps native stat and chmod calls, and builds recursive mode changes and removal on top of them.
 * Modes in this API hold one hex digit per owner, group and other class, so 0x755 reads like octal
 * 755. Stat and Setmod convert to and from the native three-bits-per-class form. Chmod reads,
 * edits and writes a mode, and ChmodR and RemoveAll walk directory trees with it.
 */
using System;
using System.IO;


namespace Dravario.Base.Utils
{    
    public static class Filesystem
    {
        public static StatInfo Stat(string path)
        {
            Status.Throw(NativeMethods.FsStat(path, out int isDirectory, out int isSymlink, out int isRegularFile, out long size, out long created, out long modified, out int mode));
            
            // Repacks the native form into nibbles: native 0o755 (493) gives 7, 5, 5, then
            // ((7<<4)|5)<<4|5 = 0x755. The times are taken as DateTime ticks.
            int umode = (mode >> 6) & 7;
            int gmode = (mode >> 3) & 7;
            int xmode = (mode >> 0) & 7;

            return new StatInfo() { 
                IsDirectory = (isDirectory == 1),
                IsSymlink = (isSymlink == 1),
                IsRegularFile = (isRegularFile == 1),
                Size = size,
                Created = new DateTime(created),
                Modified = new DateTime(modified),
                Mode = (((umode << 4) | gmode) << 4) | xmode
            };
        }

        public static void Setmod(string path, int mode)
        {
            // Reverse of Stat's repacking: 0x644 gives 6, 4, 4, then ((6<<3)|4)<<3|4 = 0o644
            // (420).
            int umode = (mode >> 8) & 7;
            int gmode = (mode >> 4) & 7;
            int xmode = (mode >> 0) & 7;

            Status.Throw(NativeMethods.FsChmod(path, ((umode << 3) | gmode) << 3 | xmode));
        }

        /// <summary>
        /// Positive entries are OR-ed in, negative ones clear the bits of their magnitude, and zero
        /// changes nothing. For mode 0x755 with {0x022, -0x005}, the result is 0x777, then 0x772.
        /// </summary>
        static int ApplyModDiff(int mode, params int[] diff)
        {
            foreach(var c in diff)
            {
                if (c > 0)
                {
                    mode |= c;
                }
                else
                {
                    var k = -c;
                    mode &= ~k;
                }
            }
            return mode;
        }

        public static int Chmod(string path, params int[] mode) 
        {
            var stat = Stat(path);
            var newmode = ApplyModDiff(stat.Mode, mode);
            Setmod(path, newmode);
            return stat.Mode;
        }

        public static void ChmodR(string path, params int[] mode)
        {
            var stat = Stat(path);
            if (stat.IsRegularFile) {
                Chmod(path, mode);
                return;
            }
            if (!stat.IsDirectory) {
                throw new System.Exception("expected file or directory");
            }
            // change mode of the files in this directory
            foreach (string filepath in Directory.GetFiles(path)) {
                Chmod(filepath, mode);
            }
            // change mode of the subdirectories
            foreach (string dirpath in Directory.GetDirectories(path)) {
                if (dirpath == "." || dirpath == "..") continue;
                // The subdirectory is opened to 0x777 first so it can be listed and changed even
                // if the requested mode removes read or execute. Afterwards it is set to its old
                // mode with the diff applied. The root directory is changed last for the same
                // reason.
                var oldmod = Chmod(dirpath, new[] { 0x777 });
                
                // change permissions in this subdirectories
                ChmodR(dirpath, mode);

                // restor modes for subdirectories
                Setmod(dirpath, ApplyModDiff(oldmod, mode));
            }
            // change mode of root directory
            Chmod(path, mode);
        }

        public static void RemoveAll(string path, bool force = true)
        {
            StatInfo stat;
            try
            {
                // With force, any failure making the path writable or reading it ends the call
                // silently, so a missing path is not an error. Without force, the exception
                // propagates.
                if (force) Setmod(path, 0x777);
                stat = Stat(path);
            } 
            catch (System.Exception) 
            {
                if (force) return;
                throw;
            }

            // A link, also one to a directory, is removed itself and never followed.
            if (stat.IsRegularFile || stat.IsSymlink) {
                File.Delete(path);
                return;
            }
            if (!stat.IsDirectory) {
                throw new System.Exception("expected file or directory");
            }
            foreach (string filepath in Directory.GetFiles(path))
            {
                if (force) Setmod(filepath, 0x777);
                File.Delete(filepath);
            }
            foreach (string dirpath in Directory.GetDirectories(path))
            {
                if (force) Setmod(dirpath, 0x777);
                RemoveAll(dirpath, force);
            }
            Directory.Delete(path, true);
        }
    }
}
