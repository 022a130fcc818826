// Stand-in for Windows.Storage.ApplicationData (the package's local, temporary and settings
// stores) and Windows.Management.Core.ApplicationDataManager. The package data folder is the
// folder named by the environment variable SYNCFOLDER_APPDATA, by default
// <local application data>/SyncFolder; LocalFolder is its LocalState, TemporaryFolder its
// TempState. LocalSettings are kept in Settings/settings.json there, with each value's type, so
// they survive restarts as they do on Windows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Windows.Storage
{
    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Directory.CreateDirectory(path);
            Path = path;
        }

        public string Path { get; }
    }

    public sealed class ApplicationData
    {
        private static ApplicationData sCurrent;

        public static ApplicationData Current
        {
            get
            {
                if (sCurrent == null)
                {
                    var root = Environment.GetEnvironmentVariable("SYNCFOLDER_APPDATA");
                    if (string.IsNullOrEmpty(root))
                        root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyncFolder");
                    sCurrent = new ApplicationData(root);
                }
                return sCurrent;
            }
        }

        private ApplicationData(string root)
        {
            LocalFolder = new StorageFolder(Path.Combine(root, "LocalState"));
            TemporaryFolder = new StorageFolder(Path.Combine(root, "TempState"));
            LocalSettings = new ApplicationDataContainer(Path.Combine(new StorageFolder(Path.Combine(root, "Settings")).Path, "settings.json"));
        }

        public StorageFolder LocalFolder { get; }
        public StorageFolder TemporaryFolder { get; }
        public ApplicationDataContainer LocalSettings { get; }
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(string filePathName)
        {
            Values = new ApplicationDataContainerSettings(filePathName);
        }

        public ApplicationDataContainerSettings Values { get; }
    }

    /// <summary>A set of settings stored and read back together as one value.</summary>
    public sealed class ApplicationDataCompositeValue : Dictionary<string, object> { }

    /// <summary>
    /// The settings of a container. Values are stored by copy, as on Windows: a composite changed
    /// after it was stored must be stored again.
    /// </summary>
    public sealed class ApplicationDataContainerSettings : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly string _filePathName;
        private readonly JObject _values;

        internal ApplicationDataContainerSettings(string filePathName)
        {
            _filePathName = filePathName;
            _values = File.Exists(filePathName) ? JObject.Parse(File.ReadAllText(filePathName)) : new JObject();
        }

        public int Count
        {
            get { lock (_values) return _values.Count; }
        }

        public bool ContainsKey(string key)
        {
            lock (_values) return _values.ContainsKey(key);
        }

        public object this[string key]
        {
            get
            {
                lock (_values)
                {
                    if (!_values.TryGetValue(key, out var token))
                        throw new KeyNotFoundException(key);
                    return FromToken(token);
                }
            }
            set
            {
                lock (_values)
                {
                    _values[key] = ToToken(value);
                    Save();
                }
            }
        }

        public bool Remove(string key)
        {
            lock (_values)
            {
                var removed = _values.Remove(key);
                Save();
                return removed;
            }
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            var list = new List<KeyValuePair<string, object>>();
            lock (_values)
            {
                foreach (var property in _values.Properties())
                    list.Add(new KeyValuePair<string, object>(property.Name, FromToken(property.Value)));
            }
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        private void Save()
        {
            File.WriteAllText(_filePathName, _values.ToString(Formatting.Indented));
        }

        private static JToken ToToken(object value)
        {
            if (value is ApplicationDataCompositeValue composite)
            {
                var values = new JObject();
                foreach (var pair in composite)
                    values[pair.Key] = ToToken(pair.Value);
                return new JObject { ["type"] = "Composite", ["value"] = values };
            }
            return new JObject
            {
                ["type"] = value == null ? "Null" : value.GetType().Name,
                ["value"] = value == null ? JValue.CreateNull() : JToken.FromObject(value)
            };
        }

        private static object FromToken(JToken token)
        {
            var value = token["value"];
            switch ((string)token["type"])
            {
                case "Composite":
                    var composite = new ApplicationDataCompositeValue();
                    foreach (var property in ((JObject)value).Properties())
                        composite[property.Name] = FromToken(property.Value);
                    return composite;
                case "Boolean": return (bool)value;
                case "Int32": return (int)value;
                case "Int64": return (long)value;
                case "Double": return (double)value;
                case "String": return (string)value;
                // Any other type name, as ToToken writes for types such as Single, DateTimeOffset
                // or Guid, reads back as null, while Windows keeps those setting types.
                default: return null;
            }
        }
    }
}

namespace Windows.Management.Core
{
    using Windows.Storage;

    public static class ApplicationDataManager
    {
        /// <summary>Only the store app's own package exists here, so every family gets its data.</summary>
        public static ApplicationData CreateForPackageFamily(string packageFamilyName)
        {
            return ApplicationData.Current;
        }
    }
}
