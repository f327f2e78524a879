/*
 * Writes a T to a stream and reads a T back.
 */
using System.IO;

namespace UsbReadOnlyGuard
{
    internal interface IStateDocumentSerializer<T>
    {
        void Write(Stream stream, T value);
        T Read(Stream stream);
    }
}
