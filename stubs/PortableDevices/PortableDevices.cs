// Stand-in for PodcastUtilities.PortableDevices, the wrapper around Windows Portable Devices
// (phones, cameras and players reached over MTP). There are no such devices here: each device is a
// folder, named with its friendly name, model and type in the environment variable
// SYNCFOLDER_WPD_DEVICES, a JSON array such as
//   [{"Folder":"/tmp/phone","Name":"My Phone","Model":"X1","Type":"Phone"}]
// The device's storages are the subfolders of its folder. Storage ids start with "s", object ids
// with "o"; a path on a device is "<storage>\<folder>\...". Results carry HRESULTs as WPD does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PodcastUtilities.PortableDevices
{
    /// <summary>The WPD_DEVICE_TYPES values.</summary>
    public enum DeviceType { Generic, Camera, MediaPlayer, Phone, Video, PersonalInformationManager, AudioRecorder }

    public interface IDeviceObject
    {
        string Id { get; }
        string Name { get; }
        bool IsHidden { get; }
        bool IsSystem { get; }
        bool CanDelete { get; set; }
        long Length { get; }
        DateTime CreationTime { get; set; }
        DateTime LastWriteTime { get; set; }
        void Delete(bool recursive);
        bool Rename(string newName);
        int GetFoldersCount(out int hResult);
        bool HasFiles(bool topDirectoryOnly, out int hResult);
        IEnumerable<IDeviceObject> GetFolders(string searchPattern, out int hResult);
        IEnumerable<IDeviceObject> GetFiles(string searchPattern, out int hResult);
    }

    public interface IDevice
    {
        string Id { get; }
        string Name { get; }
        IEnumerable<IDeviceObject> GetDeviceRootStorageObjects(out int hResult);
        IDeviceObject GetDeviceObjectFromPath(string path, out int hResult);
        IDeviceObject CreateFolderObjectFromPath(string path, DateTime creationTime, DateTime lastWriteTime, out int hResult);
        void DownloadFile(string sourcePath, string localFilePathName);
        Stream OpenWrite(string path, long length, bool allowOverwrite, DateTime creationTime, DateTime lastWriteTime, ref int hResult);
    }

    public class DeviceManager
    {
        public IEnumerable<IDevice> GetAllDevices()
        {
            var setting = Environment.GetEnvironmentVariable("SYNCFOLDER_WPD_DEVICES");
            if (string.IsNullOrEmpty(setting))
                return new IDevice[0];
            return JArray.Parse(setting).Select(d => (IDevice)new Device((string)d["Folder"], (string)d["Name"], (string)d["Model"],
                (DeviceType)Enum.Parse(typeof(DeviceType), (string)d["Type"] ?? "Generic"))).ToList();
        }

        public IDevice CreateDevice(string deviceId)
        {
            return GetAllDevices().FirstOrDefault(d => d.Id == deviceId) ?? throw new ArgumentException("No device " + deviceId);
        }
    }

    public class Device : IDevice
    {
        internal const int E_FILE_NOT_FOUND = unchecked((int)0x80070002);
        private const int E_ALREADY_EXISTS = unchecked((int)0x800700B7);
        private readonly string _folder;
        private readonly DeviceType _type;

        internal Device(string folder, string name, string model, DeviceType type)
        {
            _folder = folder;
            Name = name;
            ModelName = model;
            _type = type;
        }

        public string Id => "wpd:" + Name;
        public string Name { get; }
        public string ModelName { get; }

        public DeviceType GetDeviceType() => _type;

        public IEnumerable<IDeviceObject> GetDeviceRootStorageObjects(out int hResult)
        {
            if (!Directory.Exists(_folder))
            {
                hResult = E_FILE_NOT_FOUND;
                return null;
            }
            hResult = 0;
            return new DirectoryInfo(_folder).GetDirectories().Select(d => (IDeviceObject)new DeviceObject(d, d.Name)).ToList();
        }

        /// <summary>A path with nothing behind it gives no object and no error.</summary>
        public IDeviceObject GetDeviceObjectFromPath(string path, out int hResult)
        {
            hResult = 0;
            var local = LocalPath(path);
            if (Directory.Exists(local))
                return new DeviceObject(new DirectoryInfo(local), Relative(path));
            if (File.Exists(local))
                return new DeviceObject(new FileInfo(local), Relative(path));
            return null;
        }

        public IDeviceObject CreateFolderObjectFromPath(string path, DateTime creationTime, DateTime lastWriteTime, out int hResult)
        {
            hResult = 0;
            var info = Directory.CreateDirectory(LocalPath(path));
            info.CreationTime = creationTime;
            info.LastWriteTime = lastWriteTime;
            return new DeviceObject(info, Relative(path));
        }

        public void DownloadFile(string sourcePath, string localFilePathName)
        {
            File.Copy(LocalPath(sourcePath), localFilePathName, true);
        }

        /// <summary>
        /// The length argument is ignored here, and the file simply grows with what is written,
        /// whereas WPD takes an object's size before its content is sent.
        /// </summary>
        public Stream OpenWrite(string path, long length, bool allowOverwrite, DateTime creationTime, DateTime lastWriteTime, ref int hResult)
        {
            var local = LocalPath(path);
            if (!allowOverwrite && File.Exists(local))
            {
                hResult = E_ALREADY_EXISTS;
                return null;
            }
            hResult = 0;
            return new DeviceFileStream(local, creationTime, lastWriteTime);
        }

        private string LocalPath(string path) => Path.Combine(_folder, Relative(path).Replace('\\', '/'));

        private static string Relative(string path) => path.Trim('\\');

        /// <summary>Gives the written file its times once it is closed.</summary>
        private sealed class DeviceFileStream : FileStream
        {
            private readonly DateTime _creationTime;
            private readonly DateTime _lastWriteTime;

            internal DeviceFileStream(string path, DateTime creationTime, DateTime lastWriteTime) : base(path, FileMode.Create, FileAccess.Write)
            {
                _creationTime = creationTime;
                _lastWriteTime = lastWriteTime;
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                File.SetCreationTime(Name, _creationTime);
                File.SetLastWriteTime(Name, _lastWriteTime);
            }
        }
    }

    internal sealed class DeviceObject : IDeviceObject
    {
        private FileSystemInfo _info;
        private string _path;

        internal DeviceObject(FileSystemInfo info, string path)
        {
            _info = info;
            _path = path;
        }

        public string Id => (_path.Contains('\\') ? "o" : "s") + _path;
        public string Name => _info.Name;
        public bool IsHidden => _info.Attributes.HasFlag(FileAttributes.Hidden);
        public bool IsSystem => _info.Attributes.HasFlag(FileAttributes.System);
        public long Length => (_info as FileInfo)?.Length ?? 0;

        public bool CanDelete
        {
            get => !_info.Attributes.HasFlag(FileAttributes.ReadOnly);
            set => _info.Attributes = value ? _info.Attributes & ~FileAttributes.ReadOnly : _info.Attributes | FileAttributes.ReadOnly;
        }

        public DateTime CreationTime
        {
            get => _info.CreationTime;
            set => _info.CreationTime = value;
        }

        public DateTime LastWriteTime
        {
            get => _info.LastWriteTime;
            set => _info.LastWriteTime = value;
        }

        public void Delete(bool recursive)
        {
            if (_info is DirectoryInfo folder)
                folder.Delete(recursive);
            else
                _info.Delete();
        }

        public bool Rename(string newName)
        {
            try
            {
                var target = Path.Combine(Path.GetDirectoryName(_info.FullName), newName);
                if (_info is DirectoryInfo folder)
                {
                    folder.MoveTo(target);
                    _info = new DirectoryInfo(target);
                }
                else
                {
                    ((FileInfo)_info).MoveTo(target);
                    _info = new FileInfo(target);
                }
                _path = _path.Substring(0, _path.Length - Path.GetFileName(_path.Replace('\\', '/')).Length) + newName;
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public int GetFoldersCount(out int hResult) => GetFolders("*", out hResult)?.Count() ?? 0;

        public bool HasFiles(bool topDirectoryOnly, out int hResult)
        {
            return Enumerate(folder => folder.EnumerateFiles("*", topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories), out hResult)?.Any() ?? false;
        }

        public IEnumerable<IDeviceObject> GetFolders(string searchPattern, out int hResult) => Enumerate(folder => folder.EnumerateDirectories(searchPattern), out hResult);

        public IEnumerable<IDeviceObject> GetFiles(string searchPattern, out int hResult) => Enumerate(folder => folder.EnumerateFiles(searchPattern), out hResult);

        private IEnumerable<IDeviceObject> Enumerate(Func<DirectoryInfo, IEnumerable<FileSystemInfo>> list, out int hResult)
        {
            hResult = 0;
            if (!(_info is DirectoryInfo folder))
                return new IDeviceObject[0];
            try
            {
                return list(folder).Select(i => (IDeviceObject)new DeviceObject(i, _path + "\\" + i.Name)).ToList();
            }
            catch (Exception e)
            {
                hResult = e.HResult;
                return null;
            }
        }
    }
}
