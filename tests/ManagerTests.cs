/*
 * Runs Manager inside the running process. It loads DLLs from a folder by matching their PE
 * machine type to the process bitness, logs the work and frees them, copies native error tables
 * and function records into managed lists, and hands out zeroed memory. Each test starts from a
 * new temp folder and a deleted log file, because the log and the lists are static state shared by
 * all tests.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Mathcad;
using Xunit;

public class ManagerTests
{
    /// <summary>
    /// Writes the smallest PE header that LoadLibraries reads: "MZ" at 0, the header offset 0x40
    /// stored at 0x3C, the "PE\0\0" signature at 0x40 and the 2-byte machine type right after it at
    /// 0x44, which is why the array is 0x46 bytes long.
    /// </summary>
    static void WriteDll(string path, ushort machineType)
    {
        byte[] bytes = new byte[0x46];
        Encoding.ASCII.GetBytes("MZ").CopyTo(bytes, 0);
        BitConverter.GetBytes(0x40).CopyTo(bytes, 0x3C);
        Encoding.ASCII.GetBytes("PE\0\0").CopyTo(bytes, 0x40);
        BitConverter.GetBytes(machineType).CopyTo(bytes, 0x44);
        File.WriteAllBytes(path, bytes);
    }

    static string NewFolder()
    {
        // A GUID name keeps each test's folder unique and empty.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        File.Delete(Manager.LogFile);
        return folder;
    }

    [Fact]
    public void LoadLibrariesLoadsMatchingDllsAndFreeLibrariesDeletesLog()
    {
        string folder = NewFolder();
        bool is64bit = IntPtr.Size == 8;
        // a.dll gets the machine type of this process's bitness, b.dll the other type and c.dll a
        // value that matches neither, so only a.dll should load.
        string match = Path.Combine(folder, "a.dll");
        WriteDll(match, is64bit ? (ushort)0x8664 : (ushort)0x14c);
        WriteDll(Path.Combine(folder, "b.dll"), is64bit ? (ushort)0x14c : (ushort)0x8664);
        WriteDll(Path.Combine(folder, "c.dll"), 0xAA64);
        // Clearing the list lets Assert.Single count only what this call loads.
        Manager.Libraries.Clear();

        Assert.True(Manager.LoadLibraries(folder));

        Assert.Single(Manager.Libraries);
        // The loader stand-in maps each library it loads, so the process's maps show it until freed.
        Assert.Contains(match, File.ReadAllText("/proc/self/maps"));
        string log = File.ReadAllText(Manager.LogFile);
        Assert.Contains("[INFO ] [LoadLibraries] begin:", log);
        Assert.Contains("[INFO ] [LoadLibraries] " + match + " loaded.", log);
        Assert.Contains("b.dll " + (is64bit ? "(x86)" : "(x64)"), log);
        Assert.Contains("c.dll (?)", log);
        Assert.EndsWith("[INFO ] [LoadLibraries] end." + Environment.NewLine, log);
        Assert.True(Manager.FreeLibraries());
        Assert.DoesNotContain(match, File.ReadAllText("/proc/self/maps"));
        Assert.False(File.Exists(Manager.LogFile));
    }

    [Fact]
    public void LoadLibrariesReturnsFalseWithoutLogForMissingFolderOrNoDlls()
    {
        string folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "");

        // A missing folder and a folder with no .dll files both return false and create no log.
        Assert.False(Manager.LoadLibraries(Path.Combine(folder, "missing")));
        Assert.False(Manager.LoadLibraries(folder));
        Assert.False(File.Exists(Manager.LogFile));
    }

    [Fact]
    public void LoadLibrariesLogsAndRethrowsForTruncatedDll()
    {
        string folder = NewFolder();
        // A two-byte file ends before the header offset at 0x3C, so reading it throws. The error
        // is still logged, and the exception still reaches the caller.
        File.WriteAllText(Path.Combine(folder, "short.dll"), "MZ");

        Assert.Throws<EndOfStreamException>(() => Manager.LoadLibraries(folder));
        Assert.Contains("[ERROR] [LoadLibraries] ", File.ReadAllText(Manager.LogFile));
    }

    [Fact]
    public unsafe void CreateUserErrorMessageTableKeepsManagedCopy()
    {
        IntPtr[] table = { Marshal.StringToHGlobalAnsi("first"), Marshal.StringToHGlobalAnsi("second") };
        fixed (IntPtr* items = table)
        {
            Assert.True(Manager.CreateUserErrorMessageTable(null, 2, (sbyte**)items));
        }
        Marshal.FreeHGlobal(table[0]);
        Marshal.FreeHGlobal(table[1]);

        ErrorTable errors = Manager.ErrorMessages[Manager.ErrorMessages.Count - 1];
        Assert.Equal(2u, errors.Count);
        Assert.Equal(new[] { "first", "second" }, errors.Items);
    }

    [Fact]
    public unsafe void CreateUserFunctionRegistersFunctionInfo()
    {
        tagFUNCTIONINFO record = new tagFUNCTIONINFO();
        IntPtr name = Marshal.StringToHGlobalAnsi("f");
        record.lpstrName = (sbyte*)name;
        record.lpfnMyCFunction = (void*)0x1234;
        record.returnType = 7;
        record.nArgs = 2;
        record.argType[0] = 3;
        record.argType[1] = 5;
        // Functions is shared, so the new entry is found at the old count.
        int before = Manager.Functions.Count;

        Assert.True(Manager.CreateUserFunction(null, &record));

        Assert.Equal(before + 1, Manager.Functions.Count);
        FunctionInfo function = Manager.Functions[before];
        // Only the pointer value is compared after the free, which shows that the record keeps the
        // name pointer, not a copy of the string.
        Marshal.FreeHGlobal(name);
        Assert.Equal(name, (IntPtr)function.lpstrName);
        Assert.Equal((IntPtr)0x1234, (IntPtr)function.lpfnMyCFunction);
        Assert.Equal(7u, function.returnType);
        Assert.Equal(2u, function.nArgs);
        // argType comes back as ten slots, with the unused ones zero.
        Assert.Equal(new uint[] { 3, 5, 0, 0, 0, 0, 0, 0, 0, 0 }, function.argType);
    }

    [Fact]
    public unsafe void MathcadAllocateGivesZeroFilledMemory()
    {
        sbyte* memory = Manager.MathcadAllocate(64);

        Assert.True(memory != null);
        for (int i = 0; i < 64; i++)
        {
            Assert.Equal(0, memory[i]);
        }
        Manager.MathcadFree(memory);
        Manager.MathcadFree(null);
    }
}
