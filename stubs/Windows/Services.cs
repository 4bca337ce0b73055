// Stand-in for the Windows Runtime: the services outside the UI (package version, string resources and
// the resource map, languages, device information, launcher, keys, e-mail, Store, secondary tiles kept in
// the data folder) and the namespaces the program only imports.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.Foundation;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }
}

namespace Windows.ApplicationModel.Resources
{
    public sealed class ResourceLoader
    {
        static readonly object Gate = new object();
        static string _language;
        static Dictionary<string, string> _table;

        public ResourceLoader() { }

        public static ResourceLoader GetForCurrentView() { return new ResourceLoader(); }

        // A missing key gives "". "a/b" names the entry "a.b".
        public string GetString(string resource)
        {
            return Table().TryGetValue(resource.Replace('/', '.'), out var value) ? value : "";
        }

        // For the XAML reader: (property, value) for every entry "<uid>.<property>" of the current language.
        internal static IEnumerable<KeyValuePair<string, string>> ForUid(string uid)
        {
            var prefix = uid + ".";
            return Table().Where(e => e.Key.Length > prefix.Length && e.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(e => new KeyValuePair<string, string>(e.Key.Substring(prefix.Length), e.Value)).ToList();
        }

        // The strings of the current language (English when it has none), read again when the language changes.
        static Dictionary<string, string> Table()
        {
            var language = Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride;
            if (string.IsNullOrEmpty(language)) language = Windows.Globalization.ApplicationLanguages.Languages[0];
            lock (Gate)
            {
                if (_table == null || language != _language)
                {
                    var file = new[] { language, language.Split('-')[0], "en" }
                        .Select(l => Path.Combine(AppContext.BaseDirectory, "Strings", l, "Resources.resw")).First(File.Exists);
                    _table = XDocument.Load(file).Root.Elements("data")
                        .ToDictionary(d => (string)d.Attribute("name"), d => (string)d.Element("value"), StringComparer.OrdinalIgnoreCase);
                    _language = language;
                }
                return _table;
            }
        }
    }
}

namespace Windows.ApplicationModel.Resources.Core
{
    public sealed class NamedResource
    {
        internal NamedResource() { }
    }

    // The app's files, as "Files/<path>" keys.
    public sealed class ResourceMap : IEnumerable<KeyValuePair<string, NamedResource>>
    {
        internal ResourceMap() { }

        public IEnumerator<KeyValuePair<string, NamedResource>> GetEnumerator()
        {
            var root = AppContext.BaseDirectory;
            return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => "Files/" + Path.GetRelativePath(root, f).Replace(Path.DirectorySeparatorChar, '/'))
                .OrderBy(k => k, StringComparer.Ordinal)
                .Select(k => new KeyValuePair<string, NamedResource>(k, new NamedResource()))
                .ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class ResourceManager
    {
        ResourceManager() { }

        public static ResourceManager Current { get; } = new ResourceManager();
        public ResourceMap MainResourceMap { get; } = new ResourceMap();
    }
}

namespace Windows.Globalization
{
    public static class ApplicationLanguages
    {
        static readonly object Gate = new object();
        static string _override, _overrideFolder;

        // Kept with the app's data, as Windows keeps it across runs; "" when not set.
        public static string PrimaryLanguageOverride
        {
            get
            {
                lock (Gate)
                {
                    var folder = Windows.Storage.ApplicationData.Folder;
                    if (folder != _overrideFolder)
                    {
                        var file = Path.Combine(folder, "language-override.txt");
                        _override = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
                        _overrideFolder = folder;
                    }
                    return _override;
                }
            }
            set
            {
                lock (Gate)
                {
                    _overrideFolder = Windows.Storage.ApplicationData.Folder;
                    _override = value ?? "";
                    File.WriteAllText(Path.Combine(_overrideFolder, "language-override.txt"), _override);
                }
            }
        }

        public static IReadOnlyList<string> Languages
        {
            get
            {
                var name = CultureInfo.CurrentUICulture.Name;
                // Gives only the one current UI culture, or en-US when that has no name, where
                // Windows gives a ranked list of the languages the user and the app share.
                return new[] { string.IsNullOrEmpty(name) ? "en-US" : name };
            }
        }
    }
}

namespace Windows.Globalization.DateTimeFormatting
{
    public sealed class DateTimeFormatter
    {
        DateTimeFormatter() { }
    }
}

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    public sealed class EasClientDeviceInformation
    {
        public EasClientDeviceInformation()
        {
            // Reads the machine's DMI entries under /sys, so it finds values only on Linux hosts.
            // Elsewhere, or when an entry is empty or can't be read, it falls back to the OS
            // platform and the machine name, where Windows reports the device's own maker and
            // model.
            SystemManufacturer = Read("sys_vendor") ?? Environment.OSVersion.Platform.ToString();
            SystemProductName = Read("product_name") ?? Environment.MachineName;
        }

        public string SystemManufacturer { get; }
        public string SystemProductName { get; }

        static string Read(string name)
        {
            try
            {
                var value = File.ReadAllText("/sys/devices/virtual/dmi/id/" + name).Trim();
                return value.Length > 0 ? value : null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}

namespace Windows.System.Profile
{
    public static class AnalyticsInfo
    {
        public static AnalyticsVersionInfo VersionInfo { get; } = new AnalyticsVersionInfo();
    }

    // The host stands in for the phone the client is built for.
    public sealed class AnalyticsVersionInfo
    {
        /// <summary>
        /// Fixed value in this stub, unlike Windows, which reports the family of the device it runs
        /// on.
        /// </summary>
        public string DeviceFamily { get { return "Windows.Mobile"; } }
    }
}

namespace Windows.System
{
    public enum VirtualKey { None = 0, Enter = 13 }

    public static class Launcher
    {
        // What the app launched, for tests.
        internal static readonly List<Uri> Launched = new List<Uri>();

        public static IAsyncOperation<bool> LaunchUriAsync(Uri uri)
        {
            // Nothing is opened: the URI is recorded and printed, and the result is always true,
            // where Windows starts the default handler and reports whether that worked.
            lock (Launched) Launched.Add(uri);
            Windows.UI.Xaml.Host.Print("launch: " + uri);
            return AsyncInfo.Run(token => Task.FromResult(true));
        }
    }
}

namespace Windows.System.Threading
{
    public sealed class ThreadPoolTimer
    {
        ThreadPoolTimer() { }
    }
}

namespace Windows.ApplicationModel.Email
{
    public sealed class EmailRecipient
    {
        public EmailRecipient() { }
        public EmailRecipient(string address) { Address = address; }

        public string Address { get; set; }
    }

    public sealed class EmailMessage
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public IList<EmailRecipient> To { get; } = new List<EmailRecipient>();
    }

    public static class EmailManager
    {
        // The mails the app composed, for tests.
        internal static readonly List<EmailMessage> Composed = new List<EmailMessage>();

        public static IAsyncAction ShowComposeNewEmailAsync(EmailMessage message)
        {
            // Shows no compose window: the message is recorded and printed line by line, and the
            // action completes at once.
            lock (Composed) Composed.Add(message);
            Windows.UI.Xaml.Host.Print("mail to: " + string.Join(", ", message.To.Select(r => r.Address)));
            Windows.UI.Xaml.Host.Print("mail subject: " + message.Subject);
            foreach (var line in (message.Body ?? "").Replace("\r\n", "\n").Split('\n'))
                Windows.UI.Xaml.Host.Print("mail body: " + line);
            return AsyncInfo.Run(token => Task.CompletedTask);
        }
    }
}

namespace Windows.ApplicationModel.Store
{
    // The Store stand-in: the app is not bought here.
    public static class CurrentApp
    {
        public static Guid AppId { get; } = Guid.Empty;
    }
}

namespace Windows.UI.StartScreen
{
    public sealed class SecondaryTileVisualElements
    {
        internal SecondaryTileVisualElements() { }

        public bool ShowNameOnSquare150x150Logo { get; set; }
        public Uri Square150x150Logo { get; set; }
    }

    public sealed class SecondaryTile
    {
        public SecondaryTile() { }
        public SecondaryTile(string tileId) { TileId = tileId; }

        public string TileId { get; set; }
        public string DisplayName { get; set; }
        public string Arguments { get; set; }
        public SecondaryTileVisualElements VisualElements { get; } = new SecondaryTileVisualElements();

        public static bool Exists(string tileId)
        {
            return ArgumentsOf(tileId) != null;
        }

        public IAsyncOperation<bool> RequestCreateAsync()
        {
            // Pins with no confirmation from the user, always reports true, and replaces the
            // arguments of a tile with the same id, where Windows asks the user and reports their
            // choice.
            var pinned = Pinned();
            pinned[TileId] = Arguments ?? "";
            Save(pinned);
            Windows.UI.Xaml.Host.Print("pinned: " + TileId + " " + Arguments);
            return AsyncInfo.Run(token => Task.FromResult(true));
        }

        public IAsyncOperation<bool> RequestDeleteAsync()
        {
            // Unpins with no confirmation from the user, and reports whether the id was pinned.
            var pinned = Pinned();
            var removed = pinned.Remove(TileId);
            if (removed)
            {
                Save(pinned);
                Windows.UI.Xaml.Host.Print("unpinned: " + TileId);
            }
            return AsyncInfo.Run(token => Task.FromResult(removed));
        }

        // For the host: the launch arguments of a pinned tile, null when it is not pinned.
        internal static string ArgumentsOf(string tileId)
        {
            return Pinned().TryGetValue(tileId, out var arguments) ? arguments : null;
        }

        // The pinned tiles, id and launch arguments, kept in tiles.json of the data folder so that they
        // last between runs.
        static string FilePath { get { return Path.Combine(Windows.Storage.ApplicationData.Folder, "tiles.json"); } }

        static Dictionary<string, string> Pinned()
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();
        }

        static void Save(Dictionary<string, string> pinned)
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(pinned));
        }
    }
}

namespace Windows.Media.Playback
{
    public sealed class MediaPlayer
    {
        MediaPlayer() { }
    }
}

namespace Windows.Media.Core
{
    public sealed class MediaSource
    {
        MediaSource() { }
    }
}

namespace Windows.UI.Text
{
    public static class FontWeights { }
}
