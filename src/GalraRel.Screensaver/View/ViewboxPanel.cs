using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalraRel.Screensaver.View
{
    /// <summary>
    /// Holds a news panel's headline. Its children are laid out at the width the panel is given,
    /// so the text wraps, one below the other; when they are taller than the panel, they are all
    /// scaled down by the same factor in both directions until they fit.
    /// </summary>
    public class ViewboxPanel : Panel
    {
        /// <summary>
        /// 1, or less when the children had to be shrunk to fit the height.
        /// </summary>
        private double scale = 1;

        protected override Size MeasureOverride(Size availableSize)
        {
            double width = 0;
            double height = 0;
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
                width = Math.Max(width, child.DesiredSize.Width);
                height += child.DesiredSize.Height;
            }

            scale = 1;
            if (height > availableSize.Height)
            {
                scale = availableSize.Height / height;
            }

            return new Size(double.IsInfinity(availableSize.Width) ? width * scale : availableSize.Width, height * scale);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var transform = new ScaleTransform(scale, scale);
            transform.Freeze();

            double top = 0;
            foreach (UIElement child in InternalChildren)
            {
                child.RenderTransform = transform;
                // Arranged at the width it was measured with, so the lines break where they did in
                // MeasureOverride; the transform then shrinks the result.
                double width = Math.Max(child.DesiredSize.Width, finalSize.Width);
                child.Arrange(new Rect(0, top, width, child.DesiredSize.Height));
                top += child.DesiredSize.Height * scale;
            }
            return finalSize;
        }
    }
}
