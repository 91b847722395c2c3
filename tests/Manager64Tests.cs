/*
 * Checks the 64-bit build of Manager through the x64 extern alias: its log lines and log cleanup,
 * its copying of native error-message tables, and its zero-filled allocator.
 */
extern alias x64;
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;
using Manager64 = x64::Mathcad.Manager;

public class Manager64Tests
{
    [Fact]
    public void LogLinesGoToLogFileAndFreeLibrariesDeletesIt()
    {
        // Deleting the log first leaves only the two lines written below in it.
        File.Delete(Manager64.LogFile);
        Assert.Equal("mcaduser64.log", Path.GetFileName(Manager64.LogFile));

        Manager64.LogInfo("{0} of {1}", 1, 2);
        Manager64.LogError("failed");

        string[] lines = File.ReadAllLines(Manager64.LogFile);
        Assert.Equal(new[] { "[INFO ] 1 of 2", "[ERROR] failed" }, lines);
        Manager64.Libraries.Add(0L);
        // With one entry in Libraries, FreeLibraries returns true and also removes the log file.
        Assert.True(Manager64.FreeLibraries());
        Assert.False(File.Exists(Manager64.LogFile));
    }

    [Fact]
    public unsafe void CreateUserErrorMessageTableKeepsManagedCopy()
    {
        IntPtr[] table = { Marshal.StringToHGlobalAnsi("first"), Marshal.StringToHGlobalAnsi("second") };
        fixed (IntPtr* items = table)
        {
            Assert.True(Manager64.CreateUserErrorMessageTable(null, 2, (sbyte**)items));
        }
        // The native strings are freed before the check, so matching Items show that the table
        // kept its own managed copy.
        Marshal.FreeHGlobal(table[0]);
        Marshal.FreeHGlobal(table[1]);

        // ErrorMessages is shared static state, so the table just added is read from the end of
        // the list.
        x64::Mathcad.ErrorTable errors = Manager64.ErrorMessages[Manager64.ErrorMessages.Count - 1];
        Assert.Equal(2u, errors.Count);
        Assert.Equal(new[] { "first", "second" }, errors.Items);
    }

    [Fact]
    public unsafe void MathcadAllocateGivesZeroFilledMemory()
    {
        sbyte* memory = Manager64.MathcadAllocate(64);

        Assert.True(memory != null);
        for (int i = 0; i < 64; i++)
        {
            Assert.Equal(0, memory[i]);
        }
        Manager64.MathcadFree(memory);
        Manager64.MathcadFree(null);
    }
}
