// Stand-in for Windows.ApplicationModel.Package and Windows.ApplicationModel.Core.AppListEntry: the
// package identity of the store app that the helper ships in. The version is the entry
// assembly's; launching the app list entry announces {"launch":"<family name>!App"} on the host wire
// (see AppService.cs), where the store-app stand-in prints it.
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Core;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        public string FamilyName { get; internal set; }
        public PackageVersion Version { get; internal set; }
    }

    public sealed class Package
    {
        /// <summary>
        /// Fixed here; on Windows the family name comes from the installed package's identity.
        /// </summary>
        public const string cFamilyName = "SyncFolder_local";

        private static Package sCurrent;

        public static Package Current
        {
            get
            {
                if (sCurrent == null)
                {
                    var version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
                    sCurrent = new Package
                    {
                        Id = new PackageId
                        {
                            FamilyName = cFamilyName,
                            Version = new PackageVersion { Major = (ushort)version.Major, Minor = (ushort)version.Minor, Build = (ushort)version.Build, Revision = (ushort)version.Revision }
                        }
                    };
                }
                return sCurrent;
            }
        }

        public PackageId Id { get; private set; }

        public Task<IReadOnlyList<AppListEntry>> GetAppListEntriesAsync()
        {
            return Task.FromResult<IReadOnlyList<AppListEntry>>(new[] { new AppListEntry(Id.FamilyName + "!App") });
        }
    }
}

namespace Windows.ApplicationModel.Core
{
    public sealed class AppListEntry
    {
        private readonly string _appUserModelId;

        internal AppListEntry(string appUserModelId) { _appUserModelId = appUserModelId; }

        public Task<bool> LaunchAsync()
        {
            // True means only that the line was written to the host wire, not that any app
            // started.
            return Task.FromResult(HostWire.Write(new JObject { ["launch"] = _appUserModelId }));
        }
    }
}
