using System.IO;

namespace UsbReadOnlyGuard
{
    internal interface IStatePathInspector
    {
        bool TryGetAttributes(string path, out FileAttributes attributes);
    }
}
