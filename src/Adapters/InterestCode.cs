/*
 * Rewrites, in place, the native code of the game's daily interest method so it pays up to a
 * chosen cap. The code's address and offset are kept in static fields, shared by every call. Apply
 * calls Find only while _code is still zero and treats a non-null result as the failure to log. It
 * then reads the bytes now at that address, which may hold an earlier patch, so repeated calls can
 * change the cap or return to 10. Rewrite builds the new bytes, Write stores them, and Claim then
 * reports the change to ExiledToolkit.
 */
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using GameCore.HotUpdate.Battle.Logic;
using ExiledToolkit;
using MoreRewards.Core;

namespace MoreRewards.Adapters;

/// <summary>
/// Changes how much interest the game pays out, by rewriting its own code.
/// </summary>
internal static partial class InterestCode
{
    private const string GameModule = "GameAssembly.dll";
    /// <summary>
    /// The Win32 PAGE_EXECUTE_READWRITE value, so the code stays executable while being written.
    /// </summary>
    private const uint ExecuteReadWrite = 0x40;

    /// <summary>
    /// Zero until the interest code has been located; later Apply calls reuse it.
    /// </summary>
    private static nint _code;
    /// <summary>
    /// Handed to ExiledToolkit's claims along with the method name.
    /// </summary>
    private static int  _offset;

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string moduleName);

    [DllImport("kernel32.dll", EntryPoint = "VirtualProtect", SetLastError = true)]
    private static extern bool VirtualProtect(nint address, nuint size, uint newProtection, out uint oldProtection);

    [DllImport("kernel32.dll", EntryPoint    = "FlushInstructionCache")]
    private static extern bool FlushInstructionCache(nint process, nint address, nuint size);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
    private static extern nint GetCurrentProcess();

    /// <summary>
    /// Makes the game pay out up to <paramref name="cap" /> points of interest a day, or back to its own cap of 10.
    /// </summary>
    public static bool Apply(int cap, Action<string> log, Action<string> logError)
    {
        const string left = "the interest cap is left as it was";
        try
        {
            // The lookup runs on the first call, or again after a call whose lookup failed.
            if (_code == nint.Zero)
            {
                var fault = Find();
                if (fault is not null)
                {
                    logError($"{fault}, {left}");
                    return false;
                }
            }

            var current = new byte[InterestCap.GameCode.Count];
            Marshal.Copy(_code, current, 0, current.Length);

            // A null result is reported as the code having changed since it was found, and nothing
            // is written.
            var patched = InterestCap.Rewrite(current, cap);
            if (patched is null)
            {
                logError($"the game's interest code changed since it was found, {left}");
                return false;
            }

            // Write throws if the memory cannot be opened. That is caught below, so a claim is
            // only made for bytes that were actually written.
            Write(_code, patched, log);
            Claim(cap);
            log(cap == InterestCap.GameCap
                ? $"interest is back to the game's cap of {cap}"
                : $"interest is now up to {cap} survival points a day (the game's cap is {InterestCap.GameCap})");
            return true;
        }
        catch (Exception ex)
        {
            logError($"could not change the interest cap, {left}: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Tells <c>ExiledToolkit</c> about the rewritten bytes, or, back at the stock cap, that its own are in place again.
    /// </summary>
    private static void Claim(int cap)
    {
        const string method = nameof(SurvivalResultsManager.SettleDailySurvivalPoints);
        // Returning to 10 releases the claim. Any other cap claims InterestCap.GameCode.Count
        // bytes at _offset.
        if (cap == InterestCap.GameCap)
            Claims.RestoredBytes(Plugin.Guid, typeof(SurvivalResultsManager), method, _offset);
        else
            Claims.ChangedBytes(Plugin.Guid, typeof(SurvivalResultsManager), method, _offset, InterestCap.GameCode.Count);
    }

    /// <summary>
    /// Where the game keeps the method it pays interest in.
    /// </summary>
    private static nint MethodStart()
    {
        // Exactly one matching static pointer field must exist; none, or several, gives zero.
        var fields = typeof(SurvivalResultsManager).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(field => field.FieldType == typeof(nint)
                         && field.Name.StartsWith(InterestCap.MethodInfoField, StringComparison.Ordinal))
            .ToList();
        // The field points at the method's info, whose first pointer-sized value is read as the
        // address of its native code.
        return fields.Count == 1 && fields[0].GetValue(null) is nint info && info != nint.Zero
            ? Marshal.ReadIntPtr(info) : nint.Zero;
    }

    /// <summary>
    /// How long the method is, from its <c>RUNTIME_FUNCTION</c>.
    /// </summary>
    private static int? MethodLength(nint module, nint method)
    {
        var headers = Read(module, PeHeader.PageSize);   // the headers sit in the module's first page
        // Null when the headers yield no image size or no exception table.
        if (PeHeader.SizeOfImage(headers) is not int size || PeHeader.ExceptionTableOf(headers) is not ExceptionTable table)
            return null;
        // The method is passed as an offset from the module base, and the reader resolves its
        // offsets against that base too.
        return FunctionTable.MethodLength((offset, count) => Read(module + offset, count), size, table,
            method.ToInt64() - module.ToInt64());
    }

    private static byte[] Read(nint address, int count)
    {
        var buffer = new byte[count];
        Marshal.Copy(address, buffer, 0, count);
        return buffer;
    }

    /// <summary>
    /// Writes the code: opens the memory for writing, flushes the instruction cache, then restores the old protection.
    /// </summary>
    private static void Write(nint address, byte[] code, Action<string> log)
    {
        var size = (nuint)code.Length;
        // On failure nothing is written, and the Win32 error is thrown for Apply to log.
        if (!VirtualProtect(address, size, ExecuteReadWrite, out var oldProtection))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            // The finally below restores the protection even if this copy throws.
            Marshal.Copy(code, 0, address, code.Length);
            // Without a flush the processor could keep running the old instructions.
            FlushInstructionCache(GetCurrentProcess(), address, size);
        }
        finally
        {
            RestoreProtection(address, size, oldProtection, log);
        }
    }

    /// <summary>
    /// Gives the memory its old protection back; a failure is only logged, as the code is already written.
    /// </summary>
    private static void RestoreProtection(nint address, nuint size, uint oldProtection, Action<string> log)
    {
        // A success needs no message.
        if (VirtualProtect(address, size, oldProtection, out _)) return;
        log($"could not give the interest code its old memory protection back (error {Marshal.GetLastWin32Error()})");
    }
}
