/*
 * Tests the device-check custom action by laying out device folders in a temporary directory,
 * naming it in USB_DEVICES_DIR and reading CANINSTALL from the session afterwards. Every test goes
 * through RunOver, which requires the action to return Success within ten seconds and removes the
 * folder in its finally block.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace SeldeVo
{
    public class CustomActionTests
    {
        /// <summary>
        /// Lays out a device folder as sysfs does, names it in USB_DEVICES_DIR and runs the action
        /// with the given session handle. Each device is { entry, idVendor, idProduct, bcdDevice };
        /// an entry with no idVendor is an interface; no device makes no folder.
        /// </summary>
        static string RunOver(int sessionHandle, params string[][] devices)
        {
            // A random name under the temp path keeps runs from sharing a folder.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            foreach (string[] device in devices)
            {
                string entry = Directory.CreateDirectory(Path.Combine(dir, device[0])).FullName;
                if (device.Length > 1)
                {
                    // Each value ends in a newline, so the action must read past the line ending.
                    File.WriteAllText(Path.Combine(entry, "idVendor"), device[1] + "\n");
                    File.WriteAllText(Path.Combine(entry, "idProduct"), device[2] + "\n");
                    File.WriteAllText(Path.Combine(entry, "bcdDevice"), device[3] + "\n");
                }
            }
            Environment.SetEnvironmentVariable("USB_DEVICES_DIR", dir);
            try
            {
                using (Session session = Session.FromHandle((IntPtr)sessionHandle, false))
                {
                    // Running the action on a worker task lets Wait fail the test after ten
                    // seconds rather than hang it.
                    Task<ActionResult> run = Task.Run(() => CustomAction.IsDeviceConnected(session));
                    Assert.True(run.Wait(10000));
                    Assert.Equal(ActionResult.Success, run.Result);
                    return session["CANINSTALL"];
                }
            }
            finally
            {
                // With no devices the folder was never created, so Delete needs this guard.
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SensorAmongOtherDevicesAllowsInstall()
        {
            Assert.Equal("yes", RunOver(11,
                new[] { "1-1", "046d", "c077", "7200" },
                new[] { "1-2", "138a", "0090", "0164" }));
        }

        [Fact]
        public void NoSensorLeavesCanInstallEmpty()
        {
            Assert.Equal("", RunOver(12,
                new[] { "1-1", "046d", "c077", "7200" },
                new[] { "1-1:1.0" }));
        }

        [Fact]
        public void UnreadableDeviceListEndsTheAction()
        {
            // No devices means USB_DEVICES_DIR names a missing folder, yet the action must still
            // succeed and leave CANINSTALL empty.
            Assert.Equal("", RunOver(13));
        }
    }
}
