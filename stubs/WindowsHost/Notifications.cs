// Stand-in for toast notifications: the toast content builder of Microsoft.Toolkit.Uwp.Notifications
// (the NuGet package needs the Windows SDK contracts, which are not served here),
// Windows.Data.Xml.Dom.XmlDocument and Windows.UI.Notifications. There is no action center here:
// a toast that is shown is written to standard error as "[toast] <line> | <line> ...".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public enum ToastActivationType { Foreground, Background, Protocol }

    public sealed class AdaptiveText
    {
        public string Text { get; set; }
        public int? HintMaxLines { get; set; }
    }

    public sealed class ToastBindingGeneric
    {
        public IList<AdaptiveText> Children { get; } = new List<AdaptiveText>();
    }

    public sealed class ToastVisual
    {
        public ToastBindingGeneric BindingGeneric { get; set; }
    }

    public sealed class ToastContent
    {
        public string Launch { get; set; }
        public ToastActivationType ActivationType { get; set; }
        public ToastVisual Visual { get; set; }

        /// <summary>The toast's XML, as the Windows toast schema writes it.</summary>
        public string GetContent()
        {
            var toast = new XElement("toast");
            if (Launch != null)
                toast.SetAttributeValue("launch", Launch);
            if (ActivationType != ToastActivationType.Foreground)
                toast.SetAttributeValue("activationType", ActivationType.ToString().ToLowerInvariant());
            var binding = new XElement("binding", new XAttribute("template", "ToastGeneric"));
            foreach (var text in Visual?.BindingGeneric?.Children ?? Enumerable.Empty<AdaptiveText>())
                binding.Add(new XElement("text", text.HintMaxLines == null ? null : new XAttribute("hint-maxLines", text.HintMaxLines), text.Text));
            toast.Add(new XElement("visual", binding));
            return toast.ToString(SaveOptions.DisableFormatting);
        }
    }
}

namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        internal XDocument Document { get; private set; }

        public void LoadXml(string xml) { Document = XDocument.Parse(xml); }
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Data.Xml.Dom;

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content) { Content = content; }

        public XmlDocument Content { get; }
    }

    public sealed class ToastNotifier
    {
        public void Show(ToastNotification notification)
        {
            Console.Error.WriteLine("[toast] " + string.Join(" | ", notification.Content.Document.Descendants("text").Select(t => t.Value)));
        }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier() => new ToastNotifier();
    }
}
