/*
 * Tests DeviceInfo against device folders that hold vendor, product and serial files and an
 * optional xml file. The library in stubs/bin reads these files instead of querying the device.
 * TryCreate should give an object only for the accepted vendor and product, with the serial
 * trimmed and the XML parsed. It should give null for another vendor or for a path that does not
 * exist.
 */
using System.IO;
using Sollaza.MediaSOS.RemovableDiskService;
using Xunit;

namespace MediaSOS.Tests
{
    public class DeviceInfoTests
    {
        // A device folder as the SCSI stand-in (stubs/kernel32.c) reads it.
        static string DeviceFolder(string vendor, string product, string serial, string xml)
        {
            string folder = Built.NewFolder();
            File.WriteAllText(Path.Combine(folder, "vendor"), vendor);
            File.WriteAllText(Path.Combine(folder, "product"), product);
            File.WriteAllText(Path.Combine(folder, "serial"), serial);
            // Leaving out the xml file models a device that has no vendor pages.
            if (xml != null)
                File.WriteAllText(Path.Combine(folder, "xml"), xml);
            return folder;
        }

        [Fact]
        public void AnIPodGivesItsIdentityAndTheXmlOfAllItsVendorPages()
        {
            // The 600-character body checks that the whole XML comes back and not only a leading
            // part.
            string xml = "<?xml version=\"1.0\"?><plist>" + new string('x', 600) + "</plist>";
            string folder = DeviceFolder("Apple", "iPod classic", "000A27001B2C3D4E  ", xml);

            // The trailing slash checks that TryCreate also accepts the folder path in that form.
            using (DeviceInfo device = DeviceInfo.TryCreate(folder + "/"))
            {
                Assert.NotNull(device);
                Assert.Equal("Apple", device.Vendor);
                Assert.Equal("iPod classic", device.Product);
                // The trailing spaces given in the serial file are expected to be trimmed.
                Assert.Equal("000A27001B2C3D4E", device.SerialNumber);
                Assert.Equal(600, device.DeviceXml.DocumentElement.InnerText.Length);
            }
            Assert.True(DeviceInfo.IsDeviceRecognized(folder));

            // An empty file with this GUID as its name in the device folder is expected to make
            // IsDeviceRecognized return false.
            File.WriteAllText(Path.Combine(folder, "{6F5A1773-7EB2-41A2-9488-E205A60F652E}"), "");
            Assert.False(DeviceInfo.IsDeviceRecognized(folder));
        }

        [Fact]
        public void OnlyAnIPodIsTakenAndOneWithoutVendorPagesHasNoXml()
        {
            // The product alone is not enough: a matching product name from another vendor gives
            // null.
            Assert.Null(DeviceInfo.TryCreate(DeviceFolder("SanDisk", "iPod", "1234", "<a/>")));
            // A folder that does not exist should give null rather than an exception.
            Assert.Null(DeviceInfo.TryCreate(Path.GetTempPath() + "no-such-device"));

            using (DeviceInfo device = DeviceInfo.TryCreate(DeviceFolder("Apple", "iPod", "1234", null)))
            {
                Assert.Equal("1234", device.SerialNumber);
                // Without an xml file the identity is still read, but DeviceXml stays null.
                Assert.Null(device.DeviceXml);
            }
        }
    }
}
