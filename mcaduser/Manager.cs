/*
 * Loads the native DLLs in a directory whose PE machine type matches the running process and keeps
 * their module handles. It also records, in static lists shared by every caller, the function
 * descriptions and error-message tables passed back through CreateUserFunction and
 * CreateUserErrorMessageTable. FunctionInfo copies one native function record into managed fields,
 * and ErrorTable copies a native array of strings. Manager also appends log lines to a file beside
 * the assembly, wraps calloc and free for native buffers, and frees through FreeLibraries the
 * handles that LoadLibraries gathered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using SMath.Manager;

namespace Mathcad
{
    public partial class FunctionInfo
    {
        /// <summary>
        /// The module handle of the library that supplied this record, as given by the caller.
        /// </summary>
        public unsafe HINSTANCE__* hInstance;
        public unsafe sbyte* lpstrName;
        public unsafe sbyte* lpstrParameters;
        public unsafe sbyte* lpstrDescription;
        public unsafe void* lpfnMyCFunction;
        public uint returnType;
        public uint nArgs;
        public uint[] argType;
        /// <summary>
        /// pFuncInfo is dereferenced at once, so it must point at a valid record; name, parameters
        /// and description stay as raw pointers into native memory rather than copied strings.
        /// </summary>
        public unsafe FunctionInfo(HINSTANCE__* hInstance, tagFUNCTIONINFO* pFuncInfo)
        {
            this.hInstance = hInstance;
            // The pointers take the process's pointer size: in a 32-bit process the name sits at 0,
            // parameters at 4, description at 8, function pointer at 12, return type at 16,
            // argument count at 20, and argument types from 24 on.
            lpstrName = pFuncInfo->lpstrName;
            lpstrParameters = pFuncInfo->lpstrParameters;
            lpstrDescription = pFuncInfo->lpstrDescription;
            lpfnMyCFunction = pFuncInfo->lpfnMyCFunction;
            returnType = pFuncInfo->returnType;
            nArgs = pFuncInfo->nArgs;
            // Ten slots match the fixed buffer in tagFUNCTIONINFO; only the first nArgs are copied
            // and the rest stay zero, e.g. nArgs 2 fills slots 0 and 1.
            argType = new uint[10];
            uint num = 0;
            while (num < nArgs)
            {
                // Argument type n sits 4 * n bytes after the first, e.g. at 24 + n * 4 in a
                // 32-bit process.
                argType[num] = pFuncInfo->argType[num];
                num += 1;
            }
        }
    }

    public class ErrorTable
    {
        public unsafe HINSTANCE__* hInstance;
        public uint Count;
        public string[] Items;
        /// <summary>
        /// Each entry is read up to its terminating zero byte into a managed string, so the native
        /// table need not outlive this call; a count of zero gives an empty Items array.
        /// </summary>
        public unsafe ErrorTable(HINSTANCE__* hInstance, uint nErrorMessages, sbyte** ErrorMessageTable)
        {
            this.hInstance = hInstance;
            Count = nErrorMessages;
            Items = new string[nErrorMessages];
            uint Counter = 0;
            while (Counter < nErrorMessages)
            {
                Items[Counter] = new string(ErrorMessageTable[Counter]);
                Counter += 1;
            }
        }
    }

    public partial class Manager : IDisposable
    {
        public static Assembly ExecAssembly
        {
            get
            {
                Assembly getResult = Assembly.GetExecutingAssembly();
                return getResult;
            }
        }

        public static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI, so Uri.LocalPath turns it into an ordinary file-system
                // path before the directory part is taken.
                string getResult = Path.GetDirectoryName(new Uri(ExecAssembly.CodeBase).LocalPath);
                return getResult;
            }
        }

        public static string AssemblyFileName
        {
            get
            {
                string getResult = Path.GetFileName(new Uri(ExecAssembly.CodeBase).LocalPath);
                return getResult;
            }
        }

        public static string LogFile
        {
            get
            {
                // The log sits next to the assembly and shares its base name, e.g. an assembly
                // mcaduser.dll logs to mcaduser.log in the same folder.
                string getResult = Path.Combine(AssemblyDirectory, Path.GetFileNameWithoutExtension(AssemblyFileName) + ".log");
                return getResult;
            }
        }

        /// <summary>
        /// Shared static state that CreateUserFunction and CreateUserErrorMessageTable append to,
        /// one entry per call.
        /// </summary>
        public static List<TermInfo> TermInfos = new List<TermInfo>();
        public static List<FunctionInfo> Functions = new List<FunctionInfo>();
        public static List<ErrorTable> ErrorMessages = new List<ErrorTable>();
        /// <summary>
        /// Module handles are stored as long, and FreeLibraries casts them back to HINSTANCE__*.
        /// </summary>
        public static List<long> Libraries = new List<long>();

        public Manager()
        {
        }

        private static void Log(string format, params object[] list)
        {
            // The text goes through string.Format, so every placeholder in format needs a matching
            // entry in list.
            Log(string.Format(format, list));
        }

        private static void Log(string text)
        {
            // Each call appends one line and creates the file if it is absent.
            File.AppendAllText(LogFile, text + Environment.NewLine);
        }

        private void DisposeManaged()
        {
            // no-op
        }

        private void DisposeUnmanaged()
        {
            // no-op
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // true runs DisposeManaged and false runs DisposeUnmanaged; neither has any body.
            if (disposing)
            {
                DisposeManaged();
            }
            else
            {
                DisposeUnmanaged();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public static void LogInfo(string format, params object[] list)
        {
            // The tag is prefixed before formatting, so the placeholders in format still line up
            // with list.
            Log("[INFO ] " + format, list);
        }

        public static void LogInfo(string text)
        {
            Log("[INFO ] " + text);
        }

        public static void LogError(string format, params object[] list)
        {
            Log("[ERROR] " + format, list);
        }

        public static void LogError(string text)
        {
            Log("[ERROR] " + text);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool LoadLibraries(string directory)
        {
            bool getResult;
            try
            {
                if (!Directory.Exists(directory))
                {
                    getResult = false;
                    return getResult;
                }

                // The pattern searches only the top level of the directory.
                string[] files = Directory.GetFiles(directory, "*.dll");
                if (files.Length == 0)
                {
                    getResult = false;
                    return getResult;
                }

                LogInfo("[LoadLibraries] begin:");

                foreach (string item in files)
                {
                    BinaryReader fs = new BinaryReader(new FileStream(item, FileMode.Open, FileAccess.Read));
                    ushort machineType;
                    try
                    {
                        // Offset 60 of a PE file holds the offset of the PE signature; adding 4
                        // skips that four-byte signature to the two-byte COFF machine field.
                        fs.BaseStream.Seek(60L, SeekOrigin.Begin);
                        uint peOffset = fs.ReadUInt32() + 4;
                        fs.BaseStream.Seek(peOffset, SeekOrigin.Begin);
                        machineType = fs.ReadUInt16();
                    }
                    catch
                    {
                        // A file too short to read is closed before the error goes on.
                        fs.Close();
                        throw;
                    }
                    // An 8-byte IntPtr means a 64-bit process, which expects machine type 0x8664;
                    // otherwise 0x14c is expected, matching the x64 and x86 labels logged below.
                    bool is64bit = Marshal.SizeOf(typeof(IntPtr)) == 8;
                    ushort ExpectedMachineType = is64bit ? (ushort)0x8664 : (ushort)0x14c;
                    // A mismatched library is not loaded; its detected machine type only picks the
                    // label written to the log.
                    if (machineType != ExpectedMachineType)
                    {
                        fs.Close();
                        if (machineType == 0x8664)
                        {
                            LogInfo("[LoadLibraries] Library skipped: {0} (x64)", new object[]
                            {
                                item
                            });
                        }
                        else if (machineType == 0x14c)
                        {
                            LogInfo("[LoadLibraries] Library skipped: {0} (x86)", new object[]
                            {
                                item
                            });
                        }
                        else
                        {
                            LogInfo("[LoadLibraries] Library skipped: {0} (?)", new object[]
                            {
                                item
                            });
                        }
                    }
                    else
                    {
                        // The reader is closed before loading, so the file is not held open during
                        // LoadLibraryW.
                        fs.Close();
                        HINSTANCE__* hInstance;
                        // Pinning the string gives LoadLibraryW a stable pointer to its UTF-16
                        // characters, which the runtime keeps zero-terminated.
                        fixed (char* path = item)
                        {
                            hInstance = NativeMethods.LoadLibraryW(path);
                        }
                        // A null handle means the load failed; such a file is neither recorded nor
                        // logged.
                        if (hInstance != null)
                        {
                            Libraries.Add((long)hInstance);
                            LogInfo("[LoadLibraries] {0} loaded.", new object[]
                            {
                                item
                            });
                        }
                    }
                }

                LogInfo("[LoadLibraries] end.");
                getResult = true;
            }
            catch (Exception value)
            {
                // The exception message is logged and the exception rethrown, so handles loaded
                // before the failure remain in Libraries.
                LogError("[LoadLibraries] {0} loaded.", new object[]
                {
                    value.Message
                });
                throw;
            }

            return getResult;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool FreeLibraries()
        {
            bool getResult;
            // Each stored handle is cast back to a pointer; zero entries are skipped.
            foreach (long hInstance in Libraries)
            {
                if (hInstance != 0)
                {
                    NativeMethods.FreeLibrary((HINSTANCE__*)hInstance);
                }
            }

            // After the libraries are released the log file is deleted.
            if (File.Exists(LogFile))
            {
                File.Delete(LogFile);
            }

            getResult = true;
            return getResult;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool CreateUserErrorMessageTable(HINSTANCE__* hInstance, uint count, sbyte** table)
        {
            // ErrorTable copies the strings at once, so the caller's table may be released after
            // this returns.
            ErrorMessages.Add(new ErrorTable(hInstance, count, table));
            bool getResult = true;
            return getResult;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool CreateUserFunction(HINSTANCE__* hInstance, tagFUNCTIONINFO* functionInfo)
        {
            // The record is copied, but its string and function pointers still refer to native
            // memory, e.g. inside the module that FreeLibraries later unloads.
            Functions.Add(new FunctionInfo(hInstance, functionInfo));
            bool getResult = true;
            return getResult;
        }

        public static unsafe sbyte* MathcadAllocate(uint size)
        {
            sbyte* getResult;
            // calloc with a count of 1 returns size zero-filled bytes; the result must be released
            // with MathcadFree, which calls the matching free.
            sbyte* tmp = (sbyte*)NativeMethods.calloc(1u, size);
            getResult = tmp;
            return getResult;
        }

        public static unsafe void MathcadFree(sbyte* buffer)
        {
            // A null buffer is ignored rather than passed to free.
            if (buffer != null)
            {
                NativeMethods.free(buffer);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool isUserInterrupted()
        {
            // Always false, so callers never see an interruption request.
            bool getResult = false;
            return getResult;
        }
    }

    /// <summary>
    /// Opaque handle type, used here only through pointers.
    /// </summary>
    public struct HINSTANCE__
    {
        public int unused;
    }

    /// <summary>
    /// A user function's record as FunctionInfo's constructor reads it: four pointers, then the
    /// return type, the argument count and ten argument types.
    /// </summary>
    public unsafe struct tagFUNCTIONINFO
    {
        public sbyte* lpstrName;
        public sbyte* lpstrParameters;
        public sbyte* lpstrDescription;
        public void* lpfnMyCFunction;
        public uint returnType;
        public uint nArgs;
        /// <summary>
        /// Ten argument types stored inline, so the record has a fixed size.
        /// </summary>
        public fixed uint argType[10];
    }

    internal static unsafe class NativeMethods
    {
        /// <summary>
        /// Takes a zero-terminated UTF-16 path and yields a null handle on failure.
        /// </summary>
        [DllImport("kernel32")]
        public static extern HINSTANCE__* LoadLibraryW(char* lpLibFileName);

        [DllImport("kernel32")]
        public static extern int FreeLibrary(HINSTANCE__* hLibModule);

        [DllImport("msvcrt")]
        public static extern void* calloc(uint count, uint size);

        [DllImport("msvcrt")]
        public static extern void free(void* memory);
    }
}
