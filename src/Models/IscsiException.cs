namespace IscsiMate.Models;

/// <summary>
/// A failed iSCSI or service operation with the Win32 or iSCSI status code that caused it.
/// </summary>
public sealed class IscsiException(string operation, uint code, string message) : Exception(message)
{
    public string Operation { get; } = operation;
    public uint Code { get; } = code;
    public string CodeText => $"0x{Code:X8}";
}
