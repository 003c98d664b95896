/*
 * Loads a native library by trying a list of candidate paths, and hands out its exported functions
 * as raw pointers or typed delegates. The first candidate that loads wins. If none does, the
 * constructor throws DllNotFoundException whose message lists every path tried. Dispose frees the
 * module once.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;


namespace Dravario.Base.Utils
{
    public class DynamicNativeLibrary : IDisposable
    {
        public DynamicNativeLibrary(string name)
        {
            var sb = new StringBuilder();
            foreach (var s in Resolve(name))
            {
                sb.AppendLine(s);
                if (NativeLibrary.TryLoad(s, out nint module))
                {
                    _module = new HandleRef(this, module);
                    return;
                }
            }
            throw new DllNotFoundException(sb.ToString());
        }

        /// <summary>
        /// Yields 24 candidates: four directories in the outer loop times six file-name forms in
        /// the inner one. The empty directory comes first and leaves the bare name to the loader's
        /// own search.
        /// </summary>
        static IEnumerable<string> Resolve(string nameToResolve)
        {
            var names = new [] {
                nameToResolve,
                $"{nameToResolve}.dll",
                $"{nameToResolve}.so",
                $"lib{nameToResolve}.so",
                $"{nameToResolve}.dylib",
                $"lib{nameToResolve}.dylib"
            };

            var dirs = new [] {
                "",
                Directory.GetCurrentDirectory(),
                AppContext.BaseDirectory,
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".",
            };

            foreach (var dir in dirs)
            {
                foreach (var name in names)
                {
                    yield return dir.Length == 0 ? name : Path.Combine(dir, name);
                }
            }
        }

        public T LoadFunction<T>(string name)
        {
            var symbol = LoadFunction(name);
            if (symbol == IntPtr.Zero)
                throw new EntryPointNotFoundException(name);
            return Marshal.GetDelegateForFunctionPointer<T>(symbol);
        }

        public IntPtr LoadFunction(string name)
        {
            return NativeLibrary.GetExport(_module.Handle, name);
        }


        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            // The interlocked counter lets only the first call free the module, even with
            // concurrent callers. The class has no finalizer, so the disposing == false path frees
            // nothing.
            if (Interlocked.Increment(ref disposed_) != 1)
                return;

            NativeLibrary.Free(_module.Handle);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        HandleRef _module;
        int disposed_;
    }
}
