/*
 * Interface with one parameterless method returning a string, named as a source of new GUID text.
 */
namespace UsbReadOnlyGuard
{
    internal interface IServiceGuidSource
    {
        string NewGuidN();
    }
}
