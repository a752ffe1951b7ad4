/*
 * Opens a removable drive's volume as a raw device, sends SCSI INQUIRY commands through the
 * pass-through IOCTL, and decodes the replies into vendor, product and serial-number strings and
 * an XML document. TryCreate builds the device path, then Initialize opens the handle and reads
 * the standard inquiry data first. Only if the vendor and product strings match fixed substrings
 * does it go on to the serial-number page and the vendor-specific page list. Every page read goes
 * through GetPage into SendInquiry on the one handle Initialize opened, so Initialize must run
 * before any page is read. Any failure during setup makes TryCreate close the handle and return
 * null.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;

namespace Sollaza.MediaSOS.RemovableDiskService
{
    /// <summary>
    /// Owns a device handle that Dispose closes; callers obtain instances only through TryCreate,
    /// which keeps only recognized devices.
    /// </summary>
    internal class DeviceInfo : IDisposable
    {
        /// <summary>
        /// Values mirror the Win32 share-mode bits passed to CreateFile; Flags lets them be
        /// combined, as Initialize does with all three.
        /// </summary>
        [Flags]
        public enum EFileShare : uint
        {
            None = 0x00000000,
            Read = 0x00000001,
            Write = 0x00000002,
            Delete = 0x00000004,
        }

        /// <summary>
        /// Direction value telling the pass-through request that data flows from the device into
        /// DataBuffer.
        /// </summary>
        private const Int32 SCSI_IOCTL_DATA_IN = 1;

        private const UInt32 IOCTL_SCSI_PASS_THROUGH_DIRECT = 0x0004d014;

        // dwCreationDisposition flags
        public enum ECreationDisposition : uint
        {
            New = 1,
            CreateAlways = 2,
            OpenExisting = 3,
            OpenAlways = 4,
            TruncateExisting = 5
        }

        // dwFlagsAndAttributes flags
        [Flags]
        public enum EFileAttributes : uint
        {
            Readonly = 0x00000001,
            Hidden = 0x00000002,
            System = 0x00000004,
            Directory = 0x00000010,
            Archive = 0x00000020,
            Device = 0x00000040,
            Normal = 0x00000080,
            Temporary = 0x00000100,
            SparseFile = 0x00000200,
            ReparsePoint = 0x00000400,
            Compressed = 0x00000800,
            Offline = 0x00001000,
            NotContentIndexed = 0x00002000,
            Encrypted = 0x00004000,
            Write_Through = 0x80000000,
            Overlapped = 0x40000000,
            NoBuffering = 0x20000000,
            RandomAccess = 0x10000000,
            SequentialScan = 0x08000000,
            DeleteOnClose = 0x04000000,
            BackupSemantics = 0x02000000,
            PosixSemantics = 0x01000000,
            OpenReparsePoint = 0x00200000,
            OpenNoRecall = 0x00100000,
            FirstPipeInstance = 0x00080000
        }

        [Flags]
        public enum EFileAccess : uint
        {
            //
            // Standart Section
            //

            AccessSystemSecurity = 0x1000000,   // AccessSystemAcl access type
            MaximumAllowed = 0x2000000,     // MaximumAllowed access type

            Delete = 0x10000,
            ReadControl = 0x20000,
            WriteDAC = 0x40000,
            WriteOwner = 0x80000,
            Synchronize = 0x100000,

            StandardRightsRequired = 0xF0000,
            StandardRightsRead = 0x20000,
            StandardRightsWrite = 0x20000,
            StandardRightsExecute = 0x20000,
            StandardRightsAll = 0x1F0000,
            SpecificRightsAll = 0xFFFF,

            //
            // Generic Section
            //

            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
            GenericExecute = 0x20000000,
            GenericAll = 0x10000000,
            Query = 0,
        }

        /// <summary>
        /// SetLastError lets failures be read through Marshal; the returned SafeFileHandle is
        /// checked with IsInvalid rather than compared to a raw value.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(String lpFileName, EFileAccess dwDesiredAccess, EFileShare dwShareMode, IntPtr SecurityAttributes, ECreationDisposition dwCreationDisposition, EFileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// The same struct is passed by reference as both input and output buffer, so the driver
        /// can update fields such as ScsiStatus in place.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern Boolean DeviceIoControl(SafeFileHandle hDevice, UInt32 IoControlCode, ref SCSI_PASS_THROUGH_DIRECT InBuffer, Int32 nInBufferSize, ref SCSI_PASS_THROUGH_DIRECT OutBuffer, Int32 nOutBufferSize, out UInt32 pBytesReturned, IntPtr Overlapped);

        /// <summary>
        /// Built once by the constructor and opened by Initialize.
        /// </summary>
        private readonly String _devicePath;

        /// <summary>
        /// Pack = 1 keeps this at exactly six bytes, which SendInquiry uses as the CDB length and
        /// copies into the 16-byte Cdb array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct CDB6INQUIRY3
        {
            public byte OperationCode;
            public byte Flags;
            public byte PageCode;
            public byte Reserved2;
            public byte AllocationLength;
            public byte Control;
        }

        /// <summary>
        /// Field sizes put Vendor at byte 8, Product at 16 and Revision at 32 of the reply. The
        /// whole struct is 96 bytes, which fits inside the 255-byte response buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct InquiryHeader
        {
            public byte Misc0;
            public byte Misc1;
            public byte Misc2;
            public byte Misc3;

            public byte AdditionalLength;

            public byte Reserved1;
            public byte Reserved2;

            public byte Misc7;
            // Byte arrays, as a ByValTStr field would drop its last character for the terminator.
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public Byte[] Vendor;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public Byte[] Product;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public Byte[] Revision;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] VendorSpecific;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] Reserved3;
        }

        /// <summary>
        /// No explicit layout, so default sequential marshaling applies; SendInquiry fills Length
        /// from Marshal.SizeOf of this struct.
        /// </summary>
        private struct SCSI_PASS_THROUGH_DIRECT
        {
            public UInt16 Length;
            public Byte ScsiStatus;
            public Byte PathId;
            public Byte TargetId;
            public Byte Lun;
            public Byte CdbLength;
            public Byte SenseInfoLength;
            public Byte DataIn;
            public UInt32 DataTransferLength;
            public UInt32 TimeOutValue;
            public IntPtr DataBuffer;
            public UInt32 SenseInfoOffset;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public Byte[] Cdb;
        };

        /// <summary>
        /// Null until Initialize assigns it; Dispose closes it.
        /// </summary>
        private SafeFileHandle _deviceHandle;

        public String Vendor { get; private set; }

        public String Product { get; private set; }

        public String SerialNumber { get; private set; }

        /// <summary>
        /// Stays null when the vendor-specific pages yield no text, or when Initialize stops early
        /// for an unrecognized device.
        /// </summary>
        public XmlDocument DeviceXml { get; private set; }

        private enum GeneralPageCodes : byte
        {
            VendorAndProduct = 0x00
        }

        /// <summary>
        /// Four-byte prefix of each vital page reply. Only the fourth byte is used, as the payload
        /// length, so payloads are read from offset 4 and are at most 255 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct VitalPageHeader
        {
            public Byte Unknown1;
            public Byte PageCode;
            public Byte Unknown2;
            public Byte PageDataSize;
        }

        private enum VitalPageCodes : byte
        {
            SupportedPages = 0x00,
            AsciiInformationStart = 0x01,
            AsciiInformationEnd = 0x7F,
            SerialNumber = 0x80,
            Obsolete81 = 0x81,
            Obsolete82 = 0x82,
            DeviceID = 0x83,
            SoftwareInterfaceID = 0x84,
            ManagementNetworkAddress = 0x85,
            ExtendedInquiryData = 0x86,
            ModePagePolicy = 0x87,
            ScsiPorts = 0x88,
            ReservedStart = 0x89,
            ReservedEnd = 0xAF,
            DeviceTypeSpecificStart = 0xB0,
            DeviceTypeSpecificEnd = 0xBF,
            VendorSpecificStart = 0xC0,
            VendorSpecificEnd = 0xFF
        }

        private DeviceInfo(String rootDirectoryPath)
        {
            // Example: "E:\" becomes "\\.\E:\", and trimming the trailing backslash gives
            // "\\.\E:". That form makes CreateFile open the volume rather than its root folder.
            _devicePath = string.Format(@"\\.\{0}", rootDirectoryPath).TrimEnd('\\');
        }

        public static DeviceInfo TryCreate(String rootDirectoryPath)
        {
            var result = new DeviceInfo(rootDirectoryPath);
            try
            {
                // Initialize returns without throwing for an unrecognized device, so the
                // IsRecognized check below is what turns that case into null.
                result.Initialize();

                if (!result.IsRecognized)
                {
                    result.Dispose();
                    return null;
                }

                return result;
            }
            catch
            {
                // Any exception from opening or querying lands here, including the
                // ArgumentException for an invalid handle; the handle is closed before returning
                // null.
                result.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Counts as a match when a file with the fixed GUID-style name exists at the drive root;
        /// any I/O error is swallowed and counts as no match.
        /// </summary>
        private static bool IsXPlay3VirtualDrive(String rootDirectoryPath)
        {
            String xplay3FilePath = Path.Combine(rootDirectoryPath, "{6F5A1773-7EB2-41A2-9488-E205A60F652E}");
            try
            {
                if (File.Exists(xplay3FilePath))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        public static bool IsDeviceRecognized(String rootDirectoryPath)
        {
            Trace.TraceInformation("RemovableDiskService: Trying to recognize device: {0}.", rootDirectoryPath);

			if (IsXPlay3VirtualDrive(rootDirectoryPath))
			{
				// This is an X-Play 3 driver, lets not touch it, because touching it can cause
				// issues when removing the cable.
				return false;
			}

            // TryCreate returns non-null only for instances that already passed IsRecognized, so
            // reaching the using means true; the using closes the handle.
            DeviceInfo device = TryCreate(rootDirectoryPath);
            if (device == null)
            {
                return false;
            }

            using (device)
            {
                return device.IsRecognized;
            }
        }

        /// <summary>
        /// Both substring checks are ordinal and case-sensitive, and both must succeed.
        /// </summary>
        private bool IsRecognized
        {
            get
            {
                bool vendorIsRecognized = Vendor.Contains("Apple");
                bool productIsRecognized = Product.Contains("iPod");
                return vendorIsRecognized && productIsRecognized;
            }
        }

        /// <summary>
        /// Pins the array so its address stays fixed while PtrToStructure copies a T out, starting
        /// offset bytes in; the returned value does not refer to the array.
        /// </summary>
        private static T StructFromBytes<T>(Byte[] bytes, Int32 offset = 0) where T : struct
        {
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                IntPtr p = handle.AddrOfPinnedObject();
                p = IntPtr.Add(p, offset);
                return (T)Marshal.PtrToStructure(p, typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        private Byte[] SendInquiry(Byte pageCode, Boolean vitalPage)
        {
            const UInt16 SCSI_MAX_INQUIRY_DATA = 255;

            // 255 bytes matches the largest value that the one-byte AllocationLength can hold.
            Byte[] response = new Byte[SCSI_MAX_INQUIRY_DATA];
            // Flags = 1 sets the EVPD bit, asking for the vital product data page named by
            // PageCode instead of the standard inquiry data.
            CDB6INQUIRY3 inquiryCdb = new CDB6INQUIRY3
            {
                OperationCode = 0x12, // INQUIRY
                Flags = (vitalPage ? (Byte)1 : (Byte)0),
                PageCode = pageCode,
                AllocationLength = (Byte)response.Length
            };

            // The response stays pinned until after DeviceIoControl returns, because the driver
            // writes straight to the address stored in DataBuffer.
            GCHandle pinnedResponse = GCHandle.Alloc(response, GCHandleType.Pinned);
            try
            {
                SCSI_PASS_THROUGH_DIRECT sptd = new SCSI_PASS_THROUGH_DIRECT();
                sptd.Length = (UInt16)Marshal.SizeOf(sptd);
                sptd.CdbLength = (Byte)Marshal.SizeOf(inquiryCdb);
                sptd.DataIn = SCSI_IOCTL_DATA_IN;
                sptd.DataTransferLength = (UInt32)response.Length;
                // The timeout is in seconds.
                sptd.TimeOutValue = 5;
                sptd.DataBuffer = pinnedResponse.AddrOfPinnedObject();
                sptd.Cdb = new Byte[16];

                // GCHandle.Alloc boxes the struct; pinning the box lets Marshal.Copy read its six
                // packed bytes into the start of Cdb, and the remaining bytes stay zero.
                GCHandle pinnedInquiryCdb = GCHandle.Alloc(inquiryCdb, GCHandleType.Pinned);
                try
                {
                    Marshal.Copy(pinnedInquiryCdb.AddrOfPinnedObject(), sptd.Cdb, 0, sptd.CdbLength);
                }
                finally
                {
                    pinnedInquiryCdb.Free();
                }

                UInt32 dataRead;
                if (!DeviceIoControl(_deviceHandle, IOCTL_SCSI_PASS_THROUGH_DIRECT, ref sptd, Marshal.SizeOf(sptd), ref sptd, Marshal.SizeOf(sptd), out dataRead, IntPtr.Zero))
                {
                    // On failure the last Win32 error becomes an exception, which propagates to
                    // TryCreate's catch.
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }
            }
            finally
            {
                pinnedResponse.Free();
            }

            // The whole buffer is returned whatever dataRead says; callers use the length byte in
            // each reply to decide how much of it is meaningful.
            return response;
        }

        /// <summary>
        /// The overloads set the EVPD flag from the enum type: GeneralPageCodes means standard
        /// inquiry data, and VitalPageCodes means a vital page.
        /// </summary>
        private Byte[] GetPage(GeneralPageCodes pageCode)
        {
            Boolean vitalPage = false;
            return GetPage((Byte)pageCode, vitalPage);
        }

        private Byte[] GetPage(VitalPageCodes pageCode)
        {
            Boolean vitalPage = true;
            return GetPage((Byte)pageCode, vitalPage);
        }

        private Byte[] GetPage(Byte pageCode, Boolean isVitalPage)
        {
            return SendInquiry(pageCode, isVitalPage);
        }

        public void Dispose()
        {
            // After the first close, later calls do nothing.
            if (!_deviceHandle.IsClosed)
            {
                _deviceHandle.Close();
            }
        }

        private void Initialize()
        {
            // Opens with read and write access, all sharing modes and OpenExisting; the
            // pass-through IOCTL is sent on this handle.
            _deviceHandle = CreateFile(_devicePath, EFileAccess.GenericRead | EFileAccess.GenericWrite, EFileShare.Read | EFileShare.Write | EFileShare.Delete, IntPtr.Zero, ECreationDisposition.OpenExisting, EFileAttributes.Normal, IntPtr.Zero);
            if (_deviceHandle.IsInvalid)
            {
                throw new ArgumentException();
            }

            GetVendorAndProductInfo();
            // Unrecognized devices skip the serial and XML pages, so those properties stay null
            // and TryCreate then discards the instance.
            if (!IsRecognized)
            {
                return;
            }

            GetSerialNumber();
            GetXmlData();
        }

        private void GetXmlData()
        {
            // The payload of this page is read as a list of further page codes, one byte each.
            var devCodesPage = GetPage(VitalPageCodes.VendorSpecificStart);
            VitalPageHeader header = StructFromBytes<VitalPageHeader>(devCodesPage);
            // Take's count is evaluated here, so reassigning header inside the loop does not
            // change how many codes are read. Example: a payload length of 2 yields two code bytes
            // and so two further inquiries.
            var devCodes = devCodesPage.Skip(Marshal.SizeOf(header)).Take(header.PageDataSize).Select(q => (VitalPageCodes)q);

            StringBuilder xmlData = new StringBuilder();
            foreach (var page in devCodes)
            {
                var data = GetPage(page);
                header = StructFromBytes<VitalPageHeader>(data);
                // Each page's payload is decoded as UTF-8 and appended in list order; the
                // concatenated text is parsed as one XML document.
                String textData = Encoding.UTF8.GetString(data, Marshal.SizeOf(header), header.PageDataSize);
                xmlData.Append(textData);
            }

            if (xmlData.Length > 0)
            {
                using (var sr = new StringReader(xmlData.ToString()))
                {
                    var xmlSettings = new XmlReaderSettings();
                    // Validation is off and DTDs are ignored, so the text is parsed as plain XML.
                    xmlSettings.ValidationType = ValidationType.None;
                    xmlSettings.DtdProcessing = DtdProcessing.Ignore;
                    XmlReader reader = XmlReader.Create(sr, xmlSettings);
                    DeviceXml = new XmlDocument();
                    DeviceXml.Load(reader);
                }
            }
        }

        private void GetSerialNumber()
        {
            var serialPage = GetPage(VitalPageCodes.SerialNumber);
            VitalPageHeader header = StructFromBytes<VitalPageHeader>(serialPage);
            String serialNumber = Encoding.ASCII.GetString(serialPage, Marshal.SizeOf(header), header.PageDataSize);
            // Trims padding spaces and NUL characters from both ends.
            SerialNumber = serialNumber.Trim(new Char[] { ' ', '\0' });
        }

        private void GetVendorAndProductInfo()
        {
            var inquiry = GetPage(GeneralPageCodes.VendorAndProduct);
            InquiryHeader header = StructFromBytes<InquiryHeader>(inquiry);

            // Vendor and Product are fixed-width ASCII fields padded with spaces or NUL
            // characters; trimming leaves only the text that IsRecognized tests.
            Vendor = Encoding.ASCII.GetString(header.Vendor).Trim(new Char[] { ' ', '\0' });
            Product = Encoding.ASCII.GetString(header.Product).Trim(new Char[] { ' ', '\0' });
        }
    }
}
