// Stand-in for the Windows Runtime: Windows.Data.Xml.Dom (over System.Xml) and Windows.UI.Notifications
// (toast and tile templates; toasts and tile updates scheduled in memory, the toasts shown to the host).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Windows.Data.Xml.Dom;

namespace Windows.Data.Xml.Dom
{
    public interface IXmlNode
    {
        string InnerText { get; set; }
        IXmlNode AppendChild(IXmlNode newChild);
    }

    // One node of a document, as the DOM hands it out.
    internal sealed class XmlNodeRef : IXmlNode
    {
        internal readonly global::System.Xml.XmlNode Node;

        internal XmlNodeRef(global::System.Xml.XmlNode node) { Node = node; }

        public string InnerText { get { return Node.InnerText; } set { Node.InnerText = value; } }

        public IXmlNode AppendChild(IXmlNode newChild)
        {
            Node.AppendChild(((XmlNodeRef)newChild).Node);
            return newChild;
        }
    }

    public sealed class XmlNodeList : IReadOnlyList<IXmlNode>
    {
        readonly List<IXmlNode> _nodes;

        internal XmlNodeList(IEnumerable<IXmlNode> nodes) { _nodes = nodes.ToList(); }

        public IXmlNode this[int index] { get { return _nodes[index]; } }
        public int Count { get { return _nodes.Count; } }
        public IEnumerator<IXmlNode> GetEnumerator() { return _nodes.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class XmlDocument
    {
        readonly global::System.Xml.XmlDocument _document = new global::System.Xml.XmlDocument();

        internal static XmlDocument Parse(string xml)
        {
            var document = new XmlDocument();
            document._document.LoadXml(xml);
            return document;
        }

        public XmlNodeList GetElementsByTagName(string tagName)
        {
            return new XmlNodeList(_document.GetElementsByTagName(tagName).Cast<global::System.Xml.XmlNode>().Select(n => new XmlNodeRef(n)));
        }

        public IXmlNode ImportNode(IXmlNode node, bool deep)
        {
            return new XmlNodeRef(_document.ImportNode(((XmlNodeRef)node).Node, deep));
        }

        public string GetXml() { return _document.OuterXml; }
    }
}

namespace Windows.UI.Notifications
{
    public enum ToastTemplateType { ToastText02 = 5 }

    public enum TileTemplateType { TileSquare150x150Text04 = 5, TileWide310x150Text05 = 39 }

    public sealed class ScheduledToastNotification
    {
        public ScheduledToastNotification(XmlDocument content, DateTimeOffset deliveryTime)
        {
            Content = content;
            DeliveryTime = deliveryTime;
        }

        public XmlDocument Content { get; }
        public DateTimeOffset DeliveryTime { get; }
        public string Tag { get; set; }
    }

    public sealed class ScheduledTileNotification
    {
        /// <summary>
        /// deliveryTime is dropped here, while the Windows class keeps it as a DeliveryTime
        /// property.
        /// </summary>
        public ScheduledTileNotification(XmlDocument content, DateTimeOffset deliveryTime)
        {
            Content = content;
        }

        public XmlDocument Content { get; }
        public DateTimeOffset? ExpirationTime { get; set; }
        public string Tag { get; set; }
    }

    public static class ToastNotificationManager
    {
        // The app's schedules, shared by every notifier and updater.
        internal static readonly List<ScheduledToastNotification> Toasts = new List<ScheduledToastNotification>();
        internal static readonly List<ScheduledTileNotification> Tiles = new List<ScheduledTileNotification>();

        // For the host: empties the scheduled toasts and tile updates.
        internal static void Reset()
        {
            Toasts.Clear();
            Tiles.Clear();
        }

        // For the host: the scheduled toasts as one line, each text with its delivery dates in order.
        internal static string Describe()
        {
            if (Toasts.Count == 0) return "reminders: none";
            return "reminders: " + string.Join("; ", Toasts.OrderBy(t => t.DeliveryTime)
                .GroupBy(t => string.Join(" ", t.Content.GetElementsByTagName("text").Select(n => n.InnerText).Where(x => x.Length > 0)))
                .Select(g => g.Key + " on " + string.Join(", ", g.Select(t => t.DeliveryTime.LocalDateTime.ToString("yyyy-MM-dd")))));
        }

        public static ToastNotifier CreateToastNotifier() { return new ToastNotifier(); }

        public static XmlDocument GetTemplateContent(ToastTemplateType type)
        {
            switch (type)
            {
                case ToastTemplateType.ToastText02:
                    return XmlDocument.Parse("<toast><visual><binding template=\"ToastText02\"><text id=\"1\"></text><text id=\"2\"></text></binding></visual></toast>");
                default:
                    throw new ArgumentException("Unknown toast template: " + type, nameof(type));
            }
        }
    }

    public sealed class ToastNotifier
    {
        internal ToastNotifier() { }

        /// <summary>
        /// The toast is only added to the shared list and stays there until removed or Reset; it is
        /// never shown or dropped when its delivery time passes, as Windows does.
        /// </summary>
        public void AddToSchedule(ScheduledToastNotification scheduledToast) { ToastNotificationManager.Toasts.Add(scheduledToast); }
        public void RemoveFromSchedule(ScheduledToastNotification scheduledToast) { ToastNotificationManager.Toasts.Remove(scheduledToast); }
        public IReadOnlyList<ScheduledToastNotification> GetScheduledToastNotifications() { return ToastNotificationManager.Toasts.ToList(); }
    }

    public static class TileUpdateManager
    {
        public static TileUpdater CreateTileUpdaterForApplication() { return new TileUpdater(); }

        public static XmlDocument GetTemplateContent(TileTemplateType type)
        {
            switch (type)
            {
                case TileTemplateType.TileSquare150x150Text04:
                    return XmlDocument.Parse("<tile><visual version=\"2\"><binding template=\"TileSquare150x150Text04\" fallback=\"TileSquareText04\">"
                        + "<text id=\"1\"></text></binding></visual></tile>");
                case TileTemplateType.TileWide310x150Text05:
                    return XmlDocument.Parse("<tile><visual version=\"2\"><binding template=\"TileWide310x150Text05\" fallback=\"TileWideText05\">"
                        + "<text id=\"1\"></text><text id=\"2\"></text><text id=\"3\"></text><text id=\"4\"></text><text id=\"5\"></text>"
                        + "</binding></visual></tile>");
                default:
                    throw new ArgumentException("Unknown tile template: " + type, nameof(type));
            }
        }
    }

    public sealed class TileUpdater
    {
        internal TileUpdater() { }

        public void AddToSchedule(ScheduledTileNotification scheduledTile) { ToastNotificationManager.Tiles.Add(scheduledTile); }
        public void RemoveFromSchedule(ScheduledTileNotification scheduledTile) { ToastNotificationManager.Tiles.Remove(scheduledTile); }
        public IReadOnlyList<ScheduledTileNotification> GetScheduledTileNotifications() { return ToastNotificationManager.Tiles.ToList(); }

        // Clears the tile shown now; no tile is shown here, and scheduled updates stay.
        public void Clear() { }
    }
}
