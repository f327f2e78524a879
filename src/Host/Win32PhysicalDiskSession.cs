/*
 * Wraps one owned disk handle and sends every DeviceIoControl through Control, which turns a
 * failed call into a Win32Exception with the native code and a reply of the wrong length into an
 * InvalidOperationException. ReadIdentity combines the device number, the disk length, the device
 * descriptor and the storage identifiers. GetReadOnly and SetReadOnly read and change only the
 * read-only disk attribute. Variable-sized descriptors come from QueryProperty, which asks for the
 * 8-byte header first and then for the size that header reports.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace UsbReadOnlyGuard
{
    // One open physical disk handle. Identity and the read-only attribute are read from the same handle
    // that changes the attribute, so the disk checked is the disk changed.
    internal sealed class Win32PhysicalDiskSession : IPhysicalDiskSession
    {
        // sizeof(GET_DISK_ATTRIBUTES); Windows returns it as the structure version.
        internal const uint GetDiskAttributesSize = 16;
        /// <summary>
        /// This is both the length of the request buffer and the version written at its offset 0.
        /// </summary>
        private const uint SetDiskAttributesSize = 40;
        private const uint IoctlStorageGetDeviceNumber = 0x002D1080;
        private const uint IoctlStorageQueryProperty = 0x002D1400;
        private const uint IoctlDiskGetLengthInfo = 0x0007405C;
        private const uint IoctlDiskGetDiskAttributes = 0x000700F0;
        private const uint IoctlDiskSetDiskAttributes = 0x0007C0F4;
        private const uint FileDeviceDisk = 7;
        private const int StorageDeviceProperty = 0;
        private const int StorageDeviceIdProperty = 2;
        private const int PropertyStandardQuery = 0;
        /// <summary>
        /// The query buffer holds the property id at offset 0 and the query type at 4; the
        /// remaining four bytes stay zero.
        /// </summary>
        private const int StoragePropertyQuerySize = 12;
        private const int StorageDeviceDescriptorMinimumSize = 36;
        private const int StorageDeviceIdDescriptorMinimumSize = 12;
        private const int StorageIdentifierHeaderSize = 16;
        private const int StorageIdAssociationDevice = 0;
        /// <summary>
        /// Passed as the ceiling when the header's reported size is read, before that size sets the
        /// length of the second query's buffer.
        /// </summary>
        private const int MaximumDescriptorSize = 64 * 1024;
        /// <summary>
        /// Used as the new value when the attribute is set and as the mask in every request, so no
        /// other disk attribute is changed.
        /// </summary>
        private const ulong DiskAttributeReadOnly = 2UL;
        /// <summary>
        /// ReadStorageIdentifiers treats these two native codes from the identifier query as "no
        /// identifiers" rather than as a failure.
        /// </summary>
        private const int ErrorInvalidFunction = 1;
        private const int ErrorNotSupported = 50;
        private const int CodeSetBinary = 1;

        private readonly SafeFileHandle handle;

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode,
            byte[] inBuffer, int inBufferSize, byte[] outBuffer, int outBufferSize,
            out int bytesReturned, IntPtr overlapped);

        /// <summary>
        /// The session takes the handle as its own and closes it in Dispose; a null, invalid or
        /// closed handle is refused at once.
        /// </summary>
        internal Win32PhysicalDiskSession(SafeFileHandle handle)
        {
            if (handle == null) throw new ArgumentNullException("handle");
            if (handle.IsInvalid || handle.IsClosed) throw new ArgumentException("The physical disk handle is invalid.", "handle");
            this.handle = handle;
        }

        public PhysicalDiskHandleIdentity ReadIdentity()
        {
            PhysicalDiskHandleIdentity identity = new PhysicalDiskHandleIdentity();

            // The 12-byte reply holds the device type at offset 0 and the device number at offset
            // 4.
            byte[] number = Control(IoctlStorageGetDeviceNumber, null, 12, 12, "IOCTL_STORAGE_GET_DEVICE_NUMBER");
            uint deviceType = BitConverter.ToUInt32(number, 0);
            uint deviceNumber = BitConverter.ToUInt32(number, 4);
            // Example: type 7 (FileDeviceDisk) with number 3 gives DiskNumber 3; any other type,
            // or a number above int.MaxValue, gives -1 with DiskNumberKnown false.
            identity.DiskNumberKnown = deviceType == FileDeviceDisk && deviceNumber <= int.MaxValue;
            identity.DiskNumber = identity.DiskNumberKnown ? (int)deviceNumber : -1;

            byte[] length = Control(IoctlDiskGetLengthInfo, null, 8, 8, "IOCTL_DISK_GET_LENGTH_INFO");
            identity.Size = BitConverter.ToInt64(length, 0);
            identity.SizeKnown = identity.Size > 0;

            StorageDeviceIdentityDescriptor descriptor = StorageDeviceDescriptorParser.Parse(
                QueryProperty(StorageDeviceProperty, StorageDeviceDescriptorMinimumSize));
            identity.BusType = descriptor.BusType;
            identity.BusTypeKnown = true;
            identity.SerialNumber = descriptor.SerialNumber;

            identity.StorageIdentifiers = ReadStorageIdentifiers();
            return identity;
        }

        public bool GetReadOnly()
        {
            byte[] attributes = Control(IoctlDiskGetDiskAttributes, null, (int)GetDiskAttributesSize,
                (int)GetDiskAttributesSize, "IOCTL_DISK_GET_DISK_ATTRIBUTES");
            return DiskAttributeBufferParser.ReadOnly(attributes);
        }

        public void SetReadOnly(bool readOnly, bool persist)
        {
            // Request layout: the version at 0, the persist flag byte (1 or 0) at 4, the new
            // attribute value at 8 and the mask at 16.
            byte[] request = new byte[SetDiskAttributesSize];
            BitConverter.GetBytes(SetDiskAttributesSize).CopyTo(request, 0);
            request[4] = persist ? (byte)1 : (byte)0;
            BitConverter.GetBytes(readOnly ? DiskAttributeReadOnly : 0UL).CopyTo(request, 8);
            BitConverter.GetBytes(DiskAttributeReadOnly).CopyTo(request, 16);
            // No output buffer is passed, so Control returns an empty array and only a failed call
            // matters here.
            Control(IoctlDiskSetDiskAttributes, request, 0, 0, "IOCTL_DISK_SET_DISK_ATTRIBUTES");
        }

        public void Dispose()
        {
            handle.Dispose();
        }

        private IList<PhysicalDiskStorageIdentifier> ReadStorageIdentifiers()
        {
            List<PhysicalDiskStorageIdentifier> identifiers = new List<PhysicalDiskStorageIdentifier>();
            byte[] descriptor;
            try
            {
                descriptor = QueryProperty(StorageDeviceIdProperty, StorageDeviceIdDescriptorMinimumSize);
            }
            catch (Win32Exception exception)
            {
                // Many USB bridges do not report device identifiers; the caller then has none to compare.
                if (exception.NativeErrorCode == ErrorNotSupported || exception.NativeErrorCode == ErrorInvalidFunction)
                    return identifiers;
                throw;
            }
            // The walk is bounded by the descriptor's own reported size, which is read with the
            // buffer length as the ceiling.
            int size = StorageDescriptorHeaderParser.ReadSize(descriptor, StorageDeviceIdDescriptorMinimumSize, descriptor.Length);
            uint count = BitConverter.ToUInt32(descriptor, 8);
            // The first entry starts right after the 12-byte header. Each entry has a 16-byte
            // header (code set, type, value size, next offset, association) followed by its value.
            int offset = StorageDeviceIdDescriptorMinimumSize;
            for (uint index = 0; index < count; index++)
            {
                // Example: with size 40 an entry may start at offset 24 at most, so offset 12
                // passes and offset 30 throws.
                if (offset < 0 || offset > size - StorageIdentifierHeaderSize)
                    throw new InvalidOperationException("Windows returned a truncated storage identifier list.");
                int codeSet = BitConverter.ToInt32(descriptor, offset);
                int type = BitConverter.ToInt32(descriptor, offset + 4);
                int valueSize = BitConverter.ToUInt16(descriptor, offset + 8);
                int nextOffset = BitConverter.ToUInt16(descriptor, offset + 10);
                int association = BitConverter.ToInt32(descriptor, offset + 12);
                int valueStart = offset + StorageIdentifierHeaderSize;
                // The value must end inside size: with valueStart 28 and size 40, at most 12 value
                // bytes are allowed.
                if (valueSize > size - valueStart)
                    throw new InvalidOperationException("Windows returned a truncated storage identifier.");
                // Only device-associated identifiers with a non-empty value are kept; all other
                // entries are stepped over.
                if (association == StorageIdAssociationDevice && valueSize > 0)
                {
                    // Binary values become uppercase hex, and any other code set is decoded as
                    // UTF-8 text.
                    string value = codeSet == CodeSetBinary
                        ? Hex(descriptor, valueStart, valueSize)
                        : Text(descriptor, valueStart, valueSize);
                    string canonical;
                    // A value the canonicalizer rejects is still kept, with a null canonical form.
                    if (!StorageIdentityCanonicalizer.TryCanonicalize(value, type, codeSet, out canonical))
                        canonical = null;
                    identifiers.Add(new PhysicalDiskStorageIdentifier(type, codeSet, value, canonical));
                }
                if (index + 1 < count)
                {
                    // A step smaller than the 16-byte header would land inside the current entry,
                    // and a step of zero would read the same entry again.
                    if (nextOffset < StorageIdentifierHeaderSize)
                        throw new InvalidOperationException("Windows returned an invalid storage identifier offset.");
                    offset += nextOffset;
                }
            }
            return identifiers;
        }

        /// <summary>
        /// Uses two calls. The first fills only the 8-byte descriptor header to learn the full
        /// size. The second asks for that size and must return at least minimumSize bytes. The
        /// returned header is then checked again against the bytes actually received.
        /// </summary>
        private byte[] QueryProperty(int propertyId, int minimumSize)
        {
            byte[] query = new byte[StoragePropertyQuerySize];
            BitConverter.GetBytes(propertyId).CopyTo(query, 0);
            BitConverter.GetBytes(PropertyStandardQuery).CopyTo(query, 4);
            byte[] header = Control(IoctlStorageQueryProperty, query, 8, 8, "IOCTL_STORAGE_QUERY_PROPERTY");
            int size = StorageDescriptorHeaderParser.ReadSize(header, minimumSize, MaximumDescriptorSize);
            byte[] descriptor = Control(IoctlStorageQueryProperty, query, size, minimumSize, "IOCTL_STORAGE_QUERY_PROPERTY");
            StorageDescriptorHeaderParser.ReadSize(descriptor, minimumSize, descriptor.Length);
            return descriptor;
        }

        // Runs one DeviceIoControl; a failure is a Win32Exception carrying the native error code.
        private byte[] Control(uint code, byte[] input, int outputSize, int minimumReturned, string name)
        {
            byte[] output = outputSize == 0 ? null : new byte[outputSize];
            int returned;
            if (!DeviceIoControl(handle, code, input, input == null ? 0 : input.Length,
                output, outputSize, out returned, IntPtr.Zero))
            {
                int error = Marshal.GetLastWin32Error();
                throw new Win32Exception(error, name + " failed.");
            }
            if (output == null) return new byte[0];
            // Example: an 8-byte request answered with 8 bytes returns the buffer as is, a 36-byte
            // minimum answered with 20 throws, and 500 bytes returned of 512 requested gives a
            // 500-byte copy.
            if (returned < minimumReturned || returned > outputSize)
                throw new InvalidOperationException(name + " returned an incomplete result.");
            if (returned == outputSize) return output;
            byte[] exact = new byte[returned];
            Buffer.BlockCopy(output, 0, exact, 0, returned);
            return exact;
        }

        /// <summary>
        /// Example: bytes 0x0A and 0xFF give "0AFF", two invariant-culture digits per byte.
        /// </summary>
        private static string Hex(byte[] buffer, int start, int count)
        {
            StringBuilder builder = new StringBuilder(count * 2);
            for (int index = start; index < start + count; index++)
                builder.Append(buffer[index].ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
            return builder.ToString();
        }

        private static string Text(byte[] buffer, int start, int count)
        {
            // Trailing NUL bytes are dropped before decoding, and whitespace around the text is
            // trimmed afterwards.
            int end = start + count;
            while (end > start && buffer[end - 1] == 0) end--;
            return Encoding.UTF8.GetString(buffer, start, end - start).Trim();
        }
    }
}
