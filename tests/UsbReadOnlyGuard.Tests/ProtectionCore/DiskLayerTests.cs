/*
 * Tests the disk layer's parsing and mapping code without touching real disks. UsbDiskMapper runs
 * over snapshots from the CoreDisks double, and the volume GUID path canonicalizer, the storage
 * descriptor and disk attribute buffer parsers and the storage identifier canonicalizer get
 * hand-built inputs. DeviceDescriptor writes descriptor bytes field by field, so the tests can
 * plant exact bad values for the parser to refuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class DiskLayerTests
    {
        private static UsbDiskMappingResult Map(CoreDisks disks, DiskInventorySnapshot snapshot)
        {
            // Passes the same CoreDisks double in both of the mapper's source slots after the
            // snapshot.
            return UsbDiskMapper.MapSnapshotWithEvidence(snapshot, disks, disks);
        }

        [Fact]
        public void MapperKeepsOnlyUsbDisksAndMarksSystemAssociations()
        {
            CoreDisks disks = new CoreDisks();
            disks.Plug(1, "AA11");
            disks.Plug(2, "BB22");
            DiskInventorySnapshot snapshot = disks.Capture();

            UsbDisk[] mapped = Map(disks, snapshot).Disks.ToArray();
            // Plug(n, …) appears as \\.\PhysicalDriveN, in plug order.
            Assert.Equal(new[] { @"\\.\PhysicalDrive1", @"\\.\PhysicalDrive2" }, mapped.Select(d => d.DevicePath));
            Assert.All(mapped, disk => Assert.True(disk.CanChangeAttributes));
            Assert.Equal(new[] { "E:" }, mapped[0].DriveLetters);

            // A page file on F:, which the double gives to the second disk, marks only that disk
            // as system related.
            snapshot.PageFilePaths = new List<string> { @"F:\pagefile.sys" };
            mapped = Map(disks, snapshot).Disks.ToArray();
            Assert.False(mapped[0].IsSystemRelated);
            Assert.True(mapped[1].IsSystemRelated);
            // A system-related disk may not have its attributes changed.
            Assert.False(mapped[1].CanChangeAttributes);

            snapshot = disks.Capture();
            // One disk reporting two partitions makes the system association unknown for every
            // disk, not just that one.
            snapshot.Disks[1].NumberOfPartitions = 2;
            Assert.All(Map(disks, snapshot).Disks, disk => Assert.False(disk.SystemAssociationKnown));
        }

        [Fact]
        public void MapperDistrustsDuplicateIdentitiesAndEvidenceTracksChanges()
        {
            CoreDisks disks = new CoreDisks();
            disks.Plug(1, "AA11");
            disks.Plug(2, "AA11");

            UsbDiskMappingResult result = Map(disks, disks.Capture());
            // When two disks report the same identity, neither identity is trusted.
            Assert.All(result.Disks, disk => Assert.False(disk.IdentityReliable));

            string before = Map(disks, disks.Capture()).StabilityEvidence;
            disks.Unplug(2);
            // The stability evidence string changes when a disk disappears.
            Assert.NotEqual(before, Map(disks, disks.Capture()).StabilityEvidence);
        }

        [Fact]
        public void VolumeIdentityAcceptsOnlyVolumeGuidRootsAndIsIdempotent()
        {
            string canonical;
            // The VOLUME prefix and the GUID hex come back in lower case, and a canonical path
            // maps to itself.
            Assert.True(VolumeIdentity.TryCanonicalize(@"\\?\VOLUME{0A1B2C3D-0000-1111-2222-333344445555}\", out canonical));
            Assert.Equal(@"\\?\Volume{0a1b2c3d-0000-1111-2222-333344445555}\", canonical);
            string again;
            Assert.True(VolumeIdentity.TryCanonicalize(canonical, out again));
            Assert.Equal(canonical, again);
            // Refused: no trailing backslash, a drive root, and the \\.\ prefix.
            Assert.False(VolumeIdentity.TryCanonicalize(@"\\?\Volume{0a1b2c3d-0000-1111-2222-333344445555}", out again));
            Assert.False(VolumeIdentity.TryCanonicalize(@"C:\", out again));
            Assert.False(VolumeIdentity.TryCanonicalize(@"\\.\Volume{0a1b2c3d-0000-1111-2222-333344445555}\", out again));
        }

        /// <summary>
        /// Writes 40 at offset 0, the total length at offset 4, the serial offset at 24 (0 when
        /// there is no serial) and the bus type at 28, then the NUL-terminated ASCII serial from
        /// byte 40. For example, "SN" gives a 43-byte buffer with 43 at offset 4 and 40 at offset
        /// 24.
        /// </summary>
        private static byte[] DeviceDescriptor(uint busType, string serial)
        {
            byte[] serialBytes = serial == null ? new byte[0] : Encoding.ASCII.GetBytes(serial + "\0");
            byte[] buffer = new byte[40 + serialBytes.Length];
            BitConverter.GetBytes(40u).CopyTo(buffer, 0);
            BitConverter.GetBytes((uint)buffer.Length).CopyTo(buffer, 4);
            BitConverter.GetBytes(serial == null ? 0u : 40u).CopyTo(buffer, 24);
            BitConverter.GetBytes(busType).CopyTo(buffer, 28);
            serialBytes.CopyTo(buffer, 40);
            return buffer;
        }

        [Fact]
        public void DeviceDescriptorGivesBusTypeAndSerialAndRejectsBadOffsets()
        {
            StorageDeviceIdentityDescriptor parsed = StorageDeviceDescriptorParser.Parse(DeviceDescriptor(7, "  SN123 "));
            Assert.Equal(7u, parsed.BusType);
            // Spaces around the serial are trimmed, and a serial offset of 0 gives a null serial.
            Assert.Equal("SN123", parsed.SerialNumber);
            Assert.Null(StorageDeviceDescriptorParser.Parse(DeviceDescriptor(7, null)).SerialNumber);

            byte[] unterminated = DeviceDescriptor(7, "SN");
            // Overwriting the final NUL leaves the serial unterminated, and parsing throws.
            unterminated[unterminated.Length - 1] = (byte)'X';
            Assert.Throws<InvalidOperationException>(() => StorageDeviceDescriptorParser.Parse(unterminated));
            byte[] outside = DeviceDescriptor(7, "SN");
            // A serial offset of 500 points past the end of the 43-byte buffer, and parsing
            // throws.
            BitConverter.GetBytes(500u).CopyTo(outside, 24);
            Assert.Throws<InvalidOperationException>(() => StorageDeviceDescriptorParser.Parse(outside));
            Assert.Throws<InvalidOperationException>(() => StorageDescriptorHeaderParser.ReadSize(new byte[] { 40, 0, 0, 0, 4, 0, 0, 0 }, 36, 1024));
        }

        [Fact]
        public void DiskAttributesReadTheReadOnlyBitOfTheSixteenByteVersion()
        {
            byte[] attributes = new byte[16];
            // Offset 0 holds the expected structure size and the 64-bit attribute field starts at
            // offset 8; writing 2 there is read as read-only.
            BitConverter.GetBytes(Win32PhysicalDiskSession.GetDiskAttributesSize).CopyTo(attributes, 0);
            Assert.False(DiskAttributeBufferParser.ReadOnly(attributes));
            BitConverter.GetBytes(2UL).CopyTo(attributes, 8);
            Assert.True(DiskAttributeBufferParser.ReadOnly(attributes));
            // Any other size at offset 0, here 40, makes the reader throw.
            BitConverter.GetBytes(40u).CopyTo(attributes, 0);
            Assert.Throws<InvalidOperationException>(() => DiskAttributeBufferParser.ReadOnly(attributes));
        }

        [Fact]
        public void StorageIdentifiersCanonicalizeByFormatAndCodeSet()
        {
            string canonical;
            // NAA with code set 1 drops the 0x prefix and the dashes, upper-cases the hex and tags
            // it TYPE-3:BINARY.
            Assert.True(StorageIdentityCanonicalizer.TryCanonicalize("0x50-01-4E-E2-B6-C8-3A-11", (int)StorageIdentifierType.Naa, 1, out canonical));
            Assert.Equal("TYPE-3:BINARY:50014EE2B6C83A11", canonical);
            // The same NAA text with code set 2 is refused.
            Assert.False(StorageIdentityCanonicalizer.TryCanonicalize("50014EE2B6C83A11", (int)StorageIdentifierType.Naa, 2, out canonical));
            // A SCSI name string with code set 3 is trimmed, upper-cased and tagged TYPE-8:TEXT.
            Assert.True(StorageIdentityCanonicalizer.TryCanonicalize(" naa.abc ", (int)StorageIdentifierType.ScsiNameString, 3, out canonical));
            Assert.Equal("TYPE-8:TEXT:NAA.ABC", canonical);
            // Identifier type 4 is refused.
            Assert.False(StorageIdentityCanonicalizer.TryCanonicalize("X", 4, 2, out canonical));
            Assert.True(StorageIdentityCanonicalizer.GetFormatPrecedence((int)StorageIdentifierType.ScsiNameString)
                > StorageIdentityCanonicalizer.GetFormatPrecedence((int)StorageIdentifierType.Naa));
        }
    }
}
