/*
 * Drives the helper's portable-device requests and mirror tasks against devices described by a
 * JSON array in SYNCFOLDER_WPD_DEVICES. Each entry maps a device to a local folder whose
 * subfolders act as its storages. Session builds that environment for a single device named My
 * Phone, Folders builds a folder listing request, and DeviceTask builds a task with the device on
 * one side. The tests list devices and folders, mirror to the device twice with changes in
 * between, mirror from it, and target a device ID that isn't configured.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static SyncFolder.Tests.Requests;

namespace SyncFolder.Tests
{
    /// <summary>
    /// Portable (WPD) devices through the stand-in, where a device is a folder named in
    /// SYNCFOLDER_WPD_DEVICES, and its storages are that folder's subfolders.
    /// </summary>
    public class PortableDeviceTests
    {
        /// <summary>
        /// MTPDevice is the drive and device type written into tasks, and Phone is the DeviceType
        /// reported for the listed device. ItemNotFound is the ErrorCode for listing folders on an
        /// unknown device.
        /// </summary>
        private const int MTPDevice = 2, Phone = 3, Success = 11, DestinationDriveNotAvailable = 23, ItemNotFound = 2;
        /// <summary>
        /// This matches the DeviceID returned in GetWPDDevicesResponse, as the listing test
        /// asserts.
        /// </summary>
        private const string DeviceId = "wpd:My Phone";

        private static HelperSession Session(string deviceFolder, string dataFolder = null)
        {
            // Type is given here as the text "Phone" but comes back as the number Phone in the
            // device listing.
            var devices = new JArray(new JObject { ["Folder"] = deviceFolder, ["Name"] = "My Phone", ["Model"] = "X1", ["Type"] = "Phone" });
            // The array is passed as a JSON string. Passing the same dataFolder to two sessions
            // lets the second run see what the first one kept.
            return new HelperSession(environment: new Dictionary<string, string> { ["SYNCFOLDER_WPD_DEVICES"] = devices.ToString() }, dataFolder: dataFolder);
        }

        /// <summary>
        /// ParentFolderID is echoed back in the answer, which the listing test checks. An empty
        /// ParentFolderPath asks for the device's storages.
        /// </summary>
        private static object Folders(string deviceId, string path) => new { Request = "GetWPDFolders", DeviceID = deviceId, ParentFolderID = "parent", ParentFolderPath = path };

        private static object DeviceTask(string id, string localPath, string devicePath, bool toDevice, string deviceId = DeviceId)
        {
            // Task takes the source first, so the local and device paths swap with direction. The
            // device side gets MTPDevice as its drive type plus a device object carrying the ID.
            var task = JObject.FromObject(Task(id, toDevice ? localPath : devicePath, toDevice ? devicePath : localPath));
            var options = (JObject)task["Task"];
            options[toDevice ? "DestinationDriveType" : "SourceDriveType"] = MTPDevice;
            options[toDevice ? "DestinationDevice" : "SourceDevice"] = JObject.FromObject(new { DeviceType = MTPDevice, DeviceId = deviceId, Name = "My Phone" });
            return task;
        }

        [Fact]
        public void GetWPDDevicesAndFolders_ListTheDeviceItsStoragesAndFolders()
        {
            using (var tree = new TestFolder())
            {
                var phone = tree.Sub("phone");
                // Internal storage holds three files in nested folders. SD card, made on the next
                // line, holds only an empty folder named Empty.
                TestFolder.Write(phone, 0, "Internal storage/DCIM/Camera/p1.jpg=pic", "Internal storage/DCIM/Screens/s1.png=shot", "Internal storage/Music/m.mp3=song");
                Directory.CreateDirectory(Path.Combine(phone, "SD card", "Empty"));
                using (var helper = Session(phone))
                {
                    helper.Send(new { Request = "GetWPDDevices" });
                    // Four requests are answered in order: the device list, the storages, the
                    // folders below Internal storage\DCIM, and the storages of a device ID that
                    // isn't configured.
                    helper.Send(Folders(DeviceId, ""));
                    helper.Send(Folders(DeviceId, @"Internal storage\DCIM"));
                    helper.Send(Folders("wpd:Unplugged", ""));
                    helper.Finish(new { Request = "Exit" });

                    // Devices arrives as a JSON string inside the message, so it is parsed again,
                    // and Single() requires exactly one device.
                    var device = JArray.Parse((string)helper.WaitFor("GetWPDDevicesResponse")["Devices"]).Single();
                    Assert.Equal(DeviceId, (string)device["DeviceID"]);
                    Assert.Equal(Phone, (int)device["DeviceType"]);
                    Assert.Equal("My Phone", (string)device["FriendlyName"]);
                    Assert.Equal("X1", (string)device["ModelName"]);

                    var answers = helper.Messages().Where(m => (string)m["MsgType"] == "GetWPDFoldersResponse").ToArray();
                    var storages = JArray.Parse((string)answers[0]["Folders"]);
                    Assert.Equal(new[] { "Internal storage", "SD card" }, storages.Select(s => (string)s["Name"]).OrderBy(n => n));
                    // The test expects every storage folder ID to start with "s" and checks
                    // nothing else about them.
                    Assert.All(storages, s => Assert.StartsWith("s", (string)s["FolderID"]));
                    var sdCard = storages.Single(s => (string)s["Name"] == "SD card");
                    // SD card holds only the folder Empty, so HasFiles is false and
                    // SubFoldersCount is 1.
                    Assert.False((bool)sdCard["HasFiles"]);
                    Assert.Equal(1, (int)sdCard["SubFoldersCount"]);

                    var dcim = JArray.Parse((string)answers[1]["Folders"]);
                    Assert.Equal(new[] { "Camera", "Screens" }, dcim.Select(f => (string)f["Name"]).OrderBy(n => n));
                    // Camera and Screens each hold one file directly.
                    Assert.All(dcim, f => Assert.True((bool)f["HasFiles"]));
                    Assert.Equal("parent", (string)answers[1]["ParentFolderID"]);

                    Assert.False((bool)answers[2]["Success"]);
                    Assert.Equal(ItemNotFound, (int)answers[2]["ErrorCode"]);
                }
            }
        }

        [Fact]
        public void ExecJob_MirrorsToTheDeviceAndKeepsItInStep()
        {
            using (var tree = new TestFolder())
            {
                var phone = tree.Sub("phone");
                // The Backup folder exists on the device before the first run.
                var backup = Directory.CreateDirectory(Path.Combine(phone, "Internal storage", "Backup")).FullName;
                var src = tree.Sub("src");
                TestFolder.Write(src, 60, "a.txt=alpha", "c.txt=gamma", "sub/b.txt=beta");
                var dataFolder = tree.Sub("appdata");
                var task = DeviceTask("w", src, @"Internal storage\Backup", toDevice: true);
                using (var helper = Session(phone, dataFolder))
                {
                    helper.Finish(ExecJob(task));
                    var finished = helper.WaitFor("TaskFinishedIndication");
                    Assert.Equal(Success, (int)finished["Status"]);
                    Assert.Equal(3, (int)finished["NrOfFilesCopied"]);
                }
                Assert.Equal(new[] { "a.txt=alpha", "c.txt=gamma", "sub/b.txt=beta" }, TestFolder.Read(backup));

                // Between the runs, a.txt is rewritten, sub is removed, and c.txt is renamed to
                // C.txt, a change of case only.
                TestFolder.Write(src, 0, "a.txt=alpha changed");
                Directory.Delete(Path.Combine(src, "sub"), true);
                File.Move(Path.Combine(src, "c.txt"), Path.Combine(src, "C.txt"));
                using (var helper = Session(phone, dataFolder))
                {
                    helper.Finish(ExecJob(task));
                    var finished = helper.WaitFor("TaskFinishedIndication");
                    Assert.Equal(Success, (int)finished["Status"]);
                    // Exactly one file is counted as deleted, although both sub/b.txt and the
                    // lowercase name c.txt are gone afterwards.
                    Assert.Equal(1, (int)finished["NrOfFilesDeleted"]);
                }
                Assert.Equal(new[] { "C.txt=gamma", "a.txt=alpha changed" }, TestFolder.Read(backup));
                Assert.False(Directory.Exists(Path.Combine(backup, "sub")));
                // Renamed on the device, the file stays writable.
                Assert.False(File.GetAttributes(Path.Combine(backup, "C.txt")).HasFlag(FileAttributes.ReadOnly));
            }
        }

        [Fact]
        public void ExecJob_MirrorsFromTheDevice()
        {
            using (var tree = new TestFolder())
            {
                var phone = tree.Sub("phone");
                TestFolder.Write(phone, 30, "Internal storage/DCIM/p1.jpg=one", "Internal storage/DCIM/2024/p2.jpg=two");
                var dst = tree.Sub("dst");
                using (var helper = Session(phone))
                {
                    helper.Finish(ExecJob(DeviceTask("ws", dst, @"Internal storage\DCIM", toDevice: false)));
                    Assert.Equal(Success, (int)helper.WaitFor("TaskFinishedIndication")["Status"]);
                }
                Assert.Equal(new[] { "2024/p2.jpg=two", "p1.jpg=one" }, TestFolder.Read(dst));
            }
        }

        [Fact]
        public void ExecJob_ToADeviceThatIsNotConnectedEndsWithDriveNotAvailable()
        {
            using (var tree = new TestFolder())
            using (var helper = Session(tree.Sub("phone")))
            {
                // The device folder is configured under ID wpd:My Phone, but the task names
                // wpd:Unplugged, which is not in the device list.
                helper.Finish(ExecJob(DeviceTask("gone", tree.Sub("src"), @"Internal storage\Backup", toDevice: true, deviceId: "wpd:Unplugged")));
                Assert.Equal(DestinationDriveNotAvailable, (int)helper.WaitFor("TaskFinishedIndication")["Status"]);
            }
        }
    }
}
