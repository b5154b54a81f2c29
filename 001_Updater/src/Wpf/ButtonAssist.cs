/*
 * Defines an attached CornerRadius property that any element can carry for styles or templates to
 * bind to. An element where it is never set reads 0 on every corner.
 */
using System.Windows;
using System.Windows.Controls;

namespace Updater.Wpf
{
    public static class ButtonAssist
    {
        private static readonly CornerRadius DefaultCornerRadius = new CornerRadius(0);

        /// <summary>
        /// The registration default is a CornerRadius value, so GetCornerRadius can cast without a
        /// null check.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(ButtonAssist),
                new FrameworkPropertyMetadata(DefaultCornerRadius));

        public static CornerRadius GetCornerRadius(DependencyObject element)
        {
            return (CornerRadius)element.GetValue(CornerRadiusProperty);
        }

        public static void SetCornerRadius(DependencyObject element, CornerRadius value)
        {
            element.SetValue(CornerRadiusProperty, value);
        }
    }
}
