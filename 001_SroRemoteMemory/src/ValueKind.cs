/*
 * Lists the value types that the codec sizes, encodes and decodes.
 */
namespace SroRemote.Memory;

public enum ValueKind
{
    Byte,
    Int16,
    UInt16,
    Int32,
    UInt32,
    Int64,
    Float,
    Double,
    Ascii,
    Utf16,
    MsvcWString,
}
