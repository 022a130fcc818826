// Stand-in for Windows.ApplicationModel.Resources.ResourceLoader: reads the app's string resources
// from Strings/en-US/Resources.resw beside the executable, the file the store package compiles
// into its resource index. A key that is not there gives "", as on Windows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Windows.ApplicationModel.Resources
{
    public sealed class ResourceLoader
    {
        private static ResourceLoader sInstance;
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        private ResourceLoader(string filePathName)
        {
            if (File.Exists(filePathName))
            {
                foreach (var data in XDocument.Load(filePathName).Root.Elements("data"))
                    _strings[(string)data.Attribute("name")] = (string)data.Element("value") ?? "";
            }
        }

        public static ResourceLoader GetForViewIndependentUse()
        {
            return sInstance ?? (sInstance = new ResourceLoader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Strings", "en-US", "Resources.resw")));
        }

        public string GetString(string resource)
        {
            return _strings.TryGetValue(resource, out var value) ? value : "";
        }
    }
}
