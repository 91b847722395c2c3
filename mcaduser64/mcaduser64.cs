/*
 * Keeps process-wide state for native user libraries and offers them a few host services. Static
 * lists hold term and function descriptions, error-message tables and loaded module handles.
 * CreateUserErrorMessageTable appends a table whose native strings are copied into managed strings
 * at once. MathcadAllocate and MathcadFree pair calloc with free from the C runtime, and
 * FreeLibraries releases each nonzero stored handle and then deletes the log. Every log line is
 * appended to a file named after this assembly, in the assembly's own folder.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using SMath.Manager;

namespace Mathcad
{
    public class Manager : IDisposable
    {
        public static List<TermInfo> TermInfos = new List<TermInfo>();
        public static List<FunctionInfo> Functions = new List<FunctionInfo>();
        public static List<ErrorTable> ErrorMessages = new List<ErrorTable>();
        /// <summary>
        /// Module handles are kept as 64-bit values, and a zero entry is skipped when libraries are
        /// freed.
        /// </summary>
        public static List<long> Libraries = new List<long>();

        static void Log(string format, params object[] args)
        {
            Log(string.Format(format, args));
        }

        /// <summary>
        /// Each call opens the file, appends one line and closes it, so the log is created on the
        /// first write; the overload above formats first and adds no level prefix.
        /// </summary>
        static void Log(string text)
        {
            File.AppendAllText(LogFile, text + Environment.NewLine);
        }

        public static Assembly ExecAssembly
        {
            get
            {
                return Assembly.GetExecutingAssembly();
            }
        }

        public static string AssemblyDirectory
        {
            get
            {
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                return Path.GetDirectoryName(new Uri(codeBase).LocalPath);
            }
        }

        public static string AssemblyFileName
        {
            get
            {
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                return Path.GetFileName(new Uri(codeBase).LocalPath);
            }
        }

        public static string LogFile
        {
            get
            {
                // For an assembly at C:\x\a.dll this yields C:\x\a.log.
                return Path.Combine(AssemblyDirectory, Path.GetFileNameWithoutExtension(AssemblyFileName) + ".log");
            }
        }

        void DisposeManaged()
        {
        }

        void DisposeUnmanaged()
        {
        }

        public static void LogInfo(string format, params object[] list)
        {
            // The level prefix becomes part of the format string, so the arguments fill
            // placeholders that follow it.
            Log(string.Format("[INFO ] " + format, list));
        }
        public static void LogInfo(string text)
        {
            Log("[INFO ] " + text);
        }
        public static void LogError(string format, params object[] list)
        {
            Log(string.Format("[ERROR] " + format, list));
        }
        public static void LogError(string text)
        {
            Log("[ERROR] " + text);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool FreeLibraries()
        {
            foreach (long handle in Libraries)
            {
                // FreeLibrary's return value is not checked, and the method returns true in every
                // case.
                if (handle != 0L)
                {
                    NativeMethods.FreeLibrary(handle);
                }
            }
            // The log is deleted when the libraries are released, so its messages last only while
            // they stay loaded.
            if (File.Exists(LogFile))
                File.Delete(LogFile);
            return true;
        }
    
        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool CreateUserErrorMessageTable(HINSTANCE__* hInstance, uint count, sbyte** items)
        {
            // Tables are only ever appended, so registering the same instance twice keeps both
            // entries.
            ErrorMessages.Add(new ErrorTable(hInstance, count, items));
    
            return true;
        }

        public static unsafe sbyte* MathcadAllocate(uint size)
        {
            // A count of 1 gives size zero-filled bytes, and the result is null if calloc fails;
            // release it with MathcadFree, which calls the matching free.
            return (sbyte*)NativeMethods.calloc(1uL, size);
        }
        public static unsafe void MathcadFree(sbyte* memory)
        {
            // A null pointer is ignored, so passing the result of a failed allocation does
            // nothing.
            if (memory != null)
            {
                NativeMethods.free(memory);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool isUserInterrupted()
        {
            // Always reports that no interruption happened.
            return false;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }
        public void Dispose()
        {
            // Dispose(bool) and both clean-up helpers have empty bodies, so disposal releases
            // nothing; SuppressFinalize only tells the runtime not to run a finalizer.
            Dispose(true);
            GC.SuppressFinalize(this);
        }      
    }

    public class ErrorTable
    {
        public unsafe HINSTANCE__* hInstance;
        public uint Count;
        public String[] Items;

        /// <summary>
        /// count must not exceed the number of entries in items. Each pointer is read as a
        /// null-terminated ANSI string and copied, so the native array is not referenced after
        /// construction.
        /// </summary>
        public unsafe ErrorTable(HINSTANCE__* hInstance, uint count, sbyte** items)
        {
            this.hInstance = hInstance;
            Count = count;
            Items = new String[count];
            for (uint i = 0; i < count; i++)
            {
                Items[i] = new String(items[i]);
            }
        }
    }

    public class FunctionInfo
    {
        /// <summary>
        /// The name, parameter and description texts are kept as native pointers rather than copied
        /// strings, so the memory behind them must outlive this object.
        /// </summary>
        public unsafe HINSTANCE__* hInstance;

        /// int8*
        public unsafe sbyte* lpstrName;

        /// int8*
        public unsafe sbyte* lpstrParameters;

        /// int8*
        public unsafe sbyte* lpstrDescription;

        /// uint32
        public uint returnType;

        /// uint32
        public uint nArgs;

        /// uint32[]
        public uint[] argType;
    }

    /// <summary>
    /// Used only as the pointer target for module handles, and its single field is never read here.
    /// </summary>
    public struct HINSTANCE__
    {
        public int unused;
    }

    internal static unsafe class NativeMethods
    {
        /// <summary>
        /// FreeLibrary takes the handle as a long, matching the way handles are stored in
        /// Libraries.
        /// </summary>
        [DllImport("kernel32")]
        public static extern int FreeLibrary(long hLibModule);

        [DllImport("msvcrt")]
        public static extern void* calloc(ulong count, ulong size);

        [DllImport("msvcrt")]
        public static extern void free(void* memory);
    }
}
