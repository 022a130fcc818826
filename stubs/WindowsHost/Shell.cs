// Stand-in for Microsoft.WindowsAPICodePack.Shell (ShellObject and its property system), which reads
// shell properties such as a volume's BitLocker state. There is no BitLocker here: every property
// comes back with no value.
namespace Microsoft.WindowsAPICodePack.Shell
{
    using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

    public class ShellObject
    {
        public static ShellObject FromParsingName(string parsingName) => new ShellObject();

        public ShellPropertyCollection Properties { get; } = new ShellPropertyCollection();
    }

    public class ShellPropertyCollection
    {
        public IShellProperty GetProperty(string canonicalName) => new ShellProperty<int?>(canonicalName);
    }
}

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
    public interface IShellProperty
    {
        string CanonicalName { get; }
    }

    public class ShellProperty<T> : IShellProperty
    {
        internal ShellProperty(string canonicalName) { CanonicalName = canonicalName; }

        public string CanonicalName { get; }

        public T Value => default;
    }
}
