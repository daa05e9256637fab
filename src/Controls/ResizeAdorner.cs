/*
 * Draws eight small drag handles over an element, one at each corner and one at the middle of each
 * edge, and resizes the element when a handle is dragged. The constructor builds the handles and
 * adds them to a visual collection that WPF reads as this adorner's children. It ties each
 * handle's drag to Resize with a horizontal and a vertical direction. ArrangeOverride places the
 * handles around the element's current size on every layout pass. Resize changes Width and Height,
 * and for left or top handles it shifts the element's Canvas position so the opposite edge stays
 * put.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MuLauncher.Admin.Controls
{
    public class ResizeAdorner : Adorner
    {
        /// <summary>
        /// Holds the eight handles as this adorner's visual children; VisualChildrenCount and
        /// GetVisualChild read from it, so a handle not added here is neither drawn nor hit-tested.
        /// </summary>
        private VisualCollection _visuals;
        private Thumb _topLeft, _topRight, _bottomLeft, _bottomRight, _top, _bottom, _left, _right;

        public ResizeAdorner(UIElement adornedElement) : base(adornedElement)
        {
            _visuals = new VisualCollection(this);

            _topLeft = BuildThumb(Cursors.SizeNWSE);
            _topRight = BuildThumb(Cursors.SizeNESW);
            _bottomLeft = BuildThumb(Cursors.SizeNESW);
            _bottomRight = BuildThumb(Cursors.SizeNWSE);
            _top = BuildThumb(Cursors.SizeNS);
            _bottom = BuildThumb(Cursors.SizeNS);
            _left = BuildThumb(Cursors.SizeWE);
            _right = BuildThumb(Cursors.SizeWE);

            _visuals.Add(_topLeft);
            _visuals.Add(_topRight);
            _visuals.Add(_bottomLeft);
            _visuals.Add(_bottomRight);
            _visuals.Add(_top);
            _visuals.Add(_bottom);
            _visuals.Add(_left);
            _visuals.Add(_right);

            // Dragging a thumb calls the resize logic:
            _topLeft.DragDelta += (s, e) => Resize(-1, -1, e);
            _topRight.DragDelta += (s, e) => Resize(1, -1, e);
            _bottomLeft.DragDelta += (s, e) => Resize(-1, 1, e);
            _bottomRight.DragDelta += (s, e) => Resize(1, 1, e);
            _top.DragDelta += (s, e) => Resize(0, -1, e);
            _bottom.DragDelta += (s, e) => Resize(0, 1, e);
            _left.DragDelta += (s, e) => Resize(-1, 0, e);
            _right.DragDelta += (s, e) => Resize(1, 0, e);
        }

        private Thumb BuildThumb(Cursor cursor)
        {
            // Each handle is 10 by 10, and ArrangeOverride depends on that size when it offsets by
            // 5 to center a handle on a point.
            return new Thumb
            {
                Cursor = cursor,
                Width = 10, Height = 10,
                Opacity = 0.6,
                Background = new SolidColorBrush(Colors.Blue),
                BorderBrush = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(1)
            };
        }

        protected override int VisualChildrenCount => _visuals.Count;
        protected override Visual GetVisualChild(int index) => _visuals[index];

        protected override Size ArrangeOverride(Size finalSize)
        {
            double w = finalSize.Width;
            double h = finalSize.Height;

            // For a 100 by 40 element the right handle's rectangle starts at (95, 15), so it is
            // centered on the right edge's midpoint (100, 20).
            _topLeft.Arrange(new Rect(-5, -5, 10, 10));
            _topRight.Arrange(new Rect(w - 5, -5, 10, 10));
            _bottomLeft.Arrange(new Rect(-5, h - 5, 10, 10));
            _bottomRight.Arrange(new Rect(w - 5, h - 5, 10, 10));
            _top.Arrange(new Rect(w / 2 - 5, -5, 10, 10));
            _bottom.Arrange(new Rect(w / 2 - 5, h - 5, 10, 10));
            _left.Arrange(new Rect(-5, h / 2 - 5, 10, 10));
            _right.Arrange(new Rect(w - 5, h / 2 - 5, 10, 10));

            return finalSize;
        }

        /// <summary>
        /// dirX and dirY are -1, 0 or 1: -1 marks a handle on the left or top edge, 1 one on the
        /// right or bottom, and 0 leaves that axis unchanged.
        /// </summary>
        private void Resize(double dirX, double dirY, DragDeltaEventArgs e)
        {
            var elem = AdornedElement as FrameworkElement;
            if (elem == null) return;

            // An auto-sized element has NaN Width or Height, so the rendered size is copied in
            // first to give the += below a number to add to.
            if (double.IsNaN(elem.Width)) elem.Width = elem.ActualWidth;
            if (double.IsNaN(elem.Height)) elem.Height = elem.ActualHeight;

            double deltaY = e.VerticalChange;
            double deltaX = e.HorizontalChange;

            // The size must stay positive; the left/top edge moves together with it:
            if (dirY != 0)
            {
                // Example: dragging the top handle up by 8 gives deltaY -8 and dirY -1, so Height
                // grows by 8 and Top drops by 8, keeping the bottom edge fixed; a drag that would
                // make the height zero or less is ignored on this axis.
                if (elem.Height + deltaY * dirY > 0)
                {
                    elem.Height += deltaY * dirY;
                    if (dirY < 0)
                        Canvas.SetTop(elem, Canvas.GetTop(elem) - deltaY * dirY);
                }
            }
            if (dirX != 0)
            {
                // With dirX -1, dragging right by 6 shrinks Width by 6 and moves Left right by 6.
                if (elem.Width + deltaX * dirX > 0)
                {
                    elem.Width += deltaX * dirX;
                    if (dirX < 0)
                        Canvas.SetLeft(elem, Canvas.GetLeft(elem) - deltaX * dirX);
                }
            }
        }
    }
}
