/*
 * Builds and shows a Windows toast notification with a title, one required line of text and up to
 * two optional lines. The content is assembled with the toolkit's ToastContent types, serialized
 * to an XML string, loaded into a Windows XML document and handed to the default toast notifier.
 */
using Microsoft.Toolkit.Uwp.Notifications;

namespace SyncFolder.Win32Task.Helpers
{
    public class ToastNotificationHelper
    {
        public static void ShowToastNotification(string title, string text1, string text2 = null, string text3 = null, string launchParm = null, bool background = false)
        {
            var toastContent = new ToastContent();
            // Launch and ActivationType are set only when asked for, so otherwise the toolkit
            // defaults stay in place.
            if (launchParm != null)
            {
                toastContent.Launch = launchParm;
            }
            if (background)
            {
                toastContent.ActivationType = ToastActivationType.Background;
            }

            var toastBindingGeneric = new ToastBindingGeneric();
            // Each text element may wrap to at most two lines.
            toastBindingGeneric.Children.Add(new AdaptiveText()
            {
                Text = title,
                HintMaxLines = 2
            });

            toastBindingGeneric.Children.Add(new AdaptiveText()
            {
                Text = text1,
                HintMaxLines = 2
            });
            // A null text2 or text3 adds no element, so the toast carries two to four text
            // elements.
            if (text2 != null)
            {
                toastBindingGeneric.Children.Add(new AdaptiveText()
                {
                    Text = text2,
                    HintMaxLines = 2
                });
            }
            if (text3 != null)
            {
                toastBindingGeneric.Children.Add(new AdaptiveText()
                {
                    Text = text3,
                    HintMaxLines = 2
                });
            }

            toastContent.Visual = new ToastVisual()
            {
                BindingGeneric = toastBindingGeneric
            };

            // The WinRT notifier takes a Windows.Data.Xml document rather than the toolkit object,
            // so the content passes through its XML string.
            var toastXml = new Windows.Data.Xml.Dom.XmlDocument();
            toastXml.LoadXml(toastContent.GetContent());

            var toast = new Windows.UI.Notifications.ToastNotification(toastXml);
            Windows.UI.Notifications.ToastNotificationManager.CreateToastNotifier().Show(toast);
        }
    }
}
