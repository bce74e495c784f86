/*
 * Platform-invoke declarations for the native library that disassembles opcodes and resolves trace
 * addresses to symbols. TraceReader passes the module words read from a trace to InitSymbols, then
 * looks up addresses through DescribeAddress, and releases them through FreeSymbols or
 * FreeLocalSymbols. Text results come back in caller-allocated StringBuilder buffers, and the
 * callers shown pass each builder's Capacity as the size limit, so output is truncated to that
 * size. Integer results come back through one-element arrays or ref parameters that the native
 * side writes.
 */
namespace TraceDumpEngine
{
    using System;
    using System.Text;
    using System.Security;
    using System.Runtime.InteropServices;
    using System.Diagnostics.CodeAnalysis;

    static class NativeMethods
    {
        [SuppressMessage("Microsoft.Security", "CA2118:ReviewSuppressUnmanagedCodeSecurityUsage",
            Justification = "Ignore.")]
        [DllImport("pixcpp.dll")]
        extern internal static UInt32 Disasm(UInt32 IAR, UInt32 opcode, [MarshalAs(UnmanagedType.LPStr)] string extras, 
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder buf, int nMaxCount);

        [SuppressMessage("Microsoft.Security", "CA2118:ReviewSuppressUnmanagedCodeSecurityUsage",
            Justification = "Ignore.")]
        [DllImport("pixcpp.dll")]
        extern internal static void Disasm_CountFieldSizes();
        [SuppressMessage("Microsoft.Security", "CA2118:ReviewSuppressUnmanagedCodeSecurityUsage",
            Justification = "Ignore.")]
        [DllImport("pixcpp.dll")]
        extern internal static void Disasm_UseFieldSizes();
        /// <summary>
        /// TraceReader passes the trace file's directory as basePath, the whole module word array
        /// with its length, and a 4000-character status buffer that becomes SymbolStatus.
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2118:ReviewSuppressUnmanagedCodeSecurityUsage",
            Justification = "Ignore.")]
        [DllImport("pixcpp.dll")]
        extern internal static int InitSymbols(string basePath, uint[] data, int count, StringBuilder statusText, int statusSize);

        /// <summary>
        /// pSymbolAddress is a one-element array whose slot 0 receives a symbol address;
        /// TraceReader treats zero there as no symbol found.
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2118:ReviewSuppressUnmanagedCodeSecurityUsage",
            Justification = "Ignore.")]
        [DllImport("pixcpp.dll")]
        extern internal static int DescribeAddress(UInt32 ulAddress, AddressCategory addressCategory,
            uint[] pSymbolAddress, StringBuilder output, int outSize);
        /// <summary>
        /// line is passed by reference so the native side can write a value back into the caller's
        /// variable.
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2118:ReviewSuppressUnmanagedCodeSecurityUsage",
            Justification = "Ignore.")]
        [DllImport("pixcpp.dll")]
        extern internal static int MapAddress(UInt32 ulAddress, StringBuilder output, int outSize, ref int line);

        [SuppressMessage("Microsoft.Security", "CA2118:ReviewSuppressUnmanagedCodeSecurityUsage",
            Justification = "Ignore.")]
        [DllImport("pixcpp.dll")]
        extern internal static void FreeSymbols();
        [SuppressMessage("Microsoft.Security", "CA2118:ReviewSuppressUnmanagedCodeSecurityUsage",
            Justification = "Ignore.")]
        [DllImport("pixcpp.dll")]
        extern internal static void FreeLocalSymbols();
        [SuppressMessage("Microsoft.Security", "CA2118:ReviewSuppressUnmanagedCodeSecurityUsage",
            Justification = "Ignore.")]
        [DllImport("pixcpp.dll")]
        extern internal static void ReloadLocalSymbols();
    }

}
