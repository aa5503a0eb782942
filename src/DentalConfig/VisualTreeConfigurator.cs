using System.Windows;
using System.Windows.Controls;

namespace DentalConfig
{
    public static class VisualTreeConfigurator
    {
        /// <summary>
        /// Translates the string captions of element and of every element below it: the Content of
        /// content controls and the Header of headered ones.
        /// </summary>
        public static void Walk(DependencyObject element)
        {
            ContentControl contentControl = element as ContentControl;
            if (contentControl != null && contentControl.Content is string)
            {
                contentControl.Content = ConfigBase.Translation[(string)contentControl.Content];
            }
            HeaderedContentControl headeredControl = element as HeaderedContentControl;
            if (headeredControl != null && headeredControl.Header is string)
            {
                headeredControl.Header = ConfigBase.Translation[(string)headeredControl.Header];
            }
            foreach (object child in LogicalTreeHelper.GetChildren(element))
            {
                DependencyObject childElement = child as DependencyObject;
                if (childElement != null)
                {
                    Walk(childElement);
                }
            }
        }
    }
}
