/*
 * Draws the children of the current FolderNode as a treemap and handles navigation with the mouse.
 * Each OnRender drops children without bytes, turns their sizes into fractions, and lets Squarify
 * and LayRow fill _tiles with rectangles, which are then painted; HitTest reads the same _tiles,
 * so hover and clicks refer to the last drawn layout. SetRoot, NavigateTo and NavigateUp change
 * _current, clear the hover node, raise NavigatedChanged and request a redraw. _hot holds the tile
 * under the mouse, drawn lighter with a thicker border.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Syrenex;

/// <summary>
/// SpaceSniffer/WinDirStat-style treemap: one tile per immediate child of the current
/// folder, area proportional to the folder's total size. Squarified layout keeps tiles
/// as close to square as possible so labels stay readable. Clicking a tile descends
/// into it; right-click goes back up.
/// </summary>
public sealed class TreemapControl : FrameworkElement
{
    /// <summary>Fires when the shown folder changes so the caller can refresh its breadcrumbs etc.</summary>
    public event EventHandler? NavigatedChanged;

    /// <summary>Fires when the user clicks a folder tile.</summary>
    public event EventHandler<FolderNode>? TileActivated;

    public FolderNode? Current => _current;

    public void SetRoot(FolderNode root)
    {
        // _root only limits how far Breadcrumb walks; NavigateUp can still move to a parent above
        // it.
        _root = root;
        _current = root;
        _hot = null;
        NavigatedChanged?.Invoke(this, EventArgs.Empty);
        InvalidateVisual();
    }

    public void NavigateTo(FolderNode node)
    {
        _current = node;
        // Clearing _hot drops a highlight that belonged to the previous folder's tiles.
        _hot = null;
        NavigatedChanged?.Invoke(this, EventArgs.Empty);
        InvalidateVisual();
    }

    public void NavigateUp()
    {
        var parent = _current?.Parent;
        if (parent == null)
            return;  // at filesystem root — nothing above to go to
        NavigateTo(parent);
    }

    public IReadOnlyList<FolderNode> Breadcrumb()
    {
        var chain = new List<FolderNode>();
        // Walks parents from the current node and stops at the root or at a node with no parent,
        // then reverses so the list runs from the top down to the current folder.
        for (var node = _current; node != null; node = node.Parent)
        {
            chain.Add(node);
            if (ReferenceEquals(node, _root))
                break;
        }
        chain.Reverse();
        return chain;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(EmptyBrush, null, bounds);
        _tiles.Clear();

        // Zero-byte children are dropped so every tile has positive area and the sum used to
        // normalize below is never zero.
        var items = _current?.Children.Where(c => c.TotalBytes > 0).ToList() ?? [];
        if (items.Count == 0 || bounds.Width < 8 || bounds.Height < 8)
        {
            if (_current != null)
                DrawCentered(dc, "No sub-folders with measurable size here.", bounds);
            return;
        }

        // The 2-unit inset leaves a margin around the tiles; sizes become fractions of 1 that
        // Squarify scales back to the inset rectangle's area.
        bounds.Inflate(-2, -2);
        var totalValue = items.Sum(c => (double)c.TotalBytes);
        Squarify(items.Select(c => (Node: c, Area: c.TotalBytes / totalValue)).ToList(), bounds);

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var i = 0;
        foreach (var tile in _tiles)
        {
            // Colors cycle through the eight palette entries in layout order.
            var color = Palette[i++ % Palette.Length];
            var fill = new SolidColorBrush(ReferenceEquals(tile.Node, _hot) ? Lighten(color, 0.18) : color);
            fill.Freeze();

            dc.DrawRectangle(fill, ReferenceEquals(tile.Node, _hot) ? HotBorder : TileBorder, tile.Rect);

            // Labels appear only on tiles wider than 46 and taller than 16; the size line needs a
            // height above 34 to fit 16 units under the name, and the clip keeps both inside the
            // padded area.
            if (tile.Rect.Width > 46 && tile.Rect.Height > 16)
            {
                var textArea = new Rect(tile.Rect.X + 6, tile.Rect.Y + 4,
                    Math.Max(0, tile.Rect.Width - 12), Math.Max(0, tile.Rect.Height - 8));

                dc.PushClip(new RectangleGeometry(textArea));
                dc.DrawText(Text(tile.Node.Name, 12, LabelBrush, dpi), new Point(textArea.X, textArea.Y));
                if (tile.Rect.Height > 34)
                    dc.DrawText(Text(tile.Node.SizeText, 11, SubLabelBrush, dpi), new Point(textArea.X, textArea.Y + 16));
                dc.Pop();
            }
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hit = HitTest(e.GetPosition(this));
        // Redraws only when the hovered tile changes, not on every mouse move.
        if (!ReferenceEquals(hit, _hot))
        {
            _hot = hit;
            ToolTip = hit == null ? null : $"{hit.Name}\n{hit.SizeText}  -  {hit.FileCount:N0} files";
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hot != null)
        {
            _hot = null;
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        var hit = HitTest(e.GetPosition(this));
        if (hit == null)
            return;
        TileActivated?.Invoke(this, hit);

        // TileActivated fires for any tile hit, but the view descends only when that folder has
        // children with size, so it never opens a folder that would have no tiles.
        if (hit.Children.Any(c => c.TotalBytes > 0))
            NavigateTo(hit);
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonDown(e);
        NavigateUp();
    }

    private FolderNode? HitTest(Point p)
    {
        // Scans from the last tile laid out; tiles do not overlap, so the order only matters on
        // shared edges, which Rect.Contains counts as inside both tiles.
        for (var i = _tiles.Count - 1; i >= 0; i--)
            if (_tiles[i].Rect.Contains(p))
                return _tiles[i].Node;
        return null;
    }

    // Bruls/Huizing/vanWijk squarified treemap: greedily grow each row while the worst
    // aspect ratio keeps improving, then start a new row along the longer axis.
    private void Squarify(List<(FolderNode Node, double Area)> items, Rect rect)
    {
        var queue = new Queue<(FolderNode Node, double Area)>(items);
        var totalArea = rect.Width * rect.Height;
        if (totalArea <= 0)
            return;

        var row = new List<(FolderNode Node, double Area)>();

        while (queue.Count > 0)
        {
            var item = queue.Peek();
            var scaledArea = item.Area * totalArea;  // back to pixels² space
            var shortSide = Math.Min(rect.Width, rect.Height);

            // An empty row always takes the item, so the loop always progresses; otherwise the
            // item joins only if the row's worst aspect ratio does not get worse. When it would,
            // the row is laid out and the same item is retried against the smaller remaining
            // rectangle.
            if (row.Count == 0 || Worst(row, shortSide, totalArea) >= Worst([.. row, (item.Node, scaledArea)], shortSide, totalArea))
            {
                row.Add((item.Node, scaledArea));
                queue.Dequeue();
            }
            else
            {
                rect = LayRow(row, rect);
                row.Clear();
            }
        }

        if (row.Count > 0)
            LayRow(row, rect);
    }

    private Rect LayRow(List<(FolderNode Node, double Area)> row, Rect rect)
    {
        var rowArea = row.Sum(r => r.Area);
        // For a wide rectangle the row becomes a column along its left edge with tiles stacked
        // downward; for a tall one it becomes a strip across the top.
        var horizontal = rect.Width >= rect.Height;
        // Thickness of this row along the short axis, and the running offset along the long axis.
        var thickness = rowArea <= 0 ? 0 : rowArea / (horizontal ? rect.Height : rect.Width);
        var offset = horizontal ? rect.Y : rect.X;

        foreach (var tile in row)
        {
            var length = rowArea <= 0 ? 0 : tile.Area / rowArea * (horizontal ? rect.Height : rect.Width);
            var tileRect = horizontal
                ? new Rect(rect.X, offset, thickness, length)
                : new Rect(offset, rect.Y, length, thickness);

            _tiles.Add((tile.Node, tileRect));
            offset += length;
        }

        // Example: a 200×100 rect with one row of area 5000 gives thickness 50, a 50×100 tile at
        // the left, and a remaining rect starting at x 50 with width 150.
        return horizontal
            ? new Rect(rect.X + thickness, rect.Y, Math.Max(0, rect.Width - thickness), rect.Height)
            : new Rect(rect.X, rect.Y + thickness, rect.Width, Math.Max(0, rect.Height - thickness));
    }

    private static double Worst(List<(FolderNode Node, double Area)> row, double shortSide, double totalArea)
    {
        if (row.Count == 0)
            return double.MaxValue;

        var s = row.Sum(r => r.Area);
        var max = row.Max(r => r.Area);
        var min = row.Min(r => r.Area);
        var sideSq = shortSide * shortSide;
        if (s <= 0 || min <= 0)
            return double.MaxValue;

        // Gives the larger aspect ratio among the row's extreme tiles. Example: short side 100 and
        // row [5000] give max(2, 0.5) = 2; adding 3000 gives about max(0.78, 2.13) = 2.13, which
        // is worse, so Squarify lays out the first row alone.
        return Math.Max(sideSq * max / (s * s), s * s / (sideSq * min));
    }

    private FormattedText Text(string s, double size, Brush brush, double dpi) => new(
        s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new Typeface("Segoe UI"), size, brush, dpi)
    { MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };

    private void DrawCentered(DrawingContext dc, string s, Rect area)
    {
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var text = Text(s, 13, SubLabelBrush, dpi);
        dc.DrawText(text, new Point(area.X + (area.Width - text.Width) / 2, area.Y + (area.Height - text.Height) / 2));
    }

    /// <summary>
    /// Moves each channel the given fraction toward 255; with 0.18 a red value of 47 becomes 84.
    /// </summary>
    private static Color Lighten(Color c, double amount) => Color.FromRgb(
        (byte)(c.R + (255 - c.R) * amount), (byte)(c.G + (255 - c.G) * amount), (byte)(c.B + (255 - c.B) * amount));

    private static Pen MakePen(Color c, double thickness)
    {
        var pen = new Pen(new SolidColorBrush(c), thickness);
        pen.Freeze();
        return pen;
    }

    private static readonly Color[] Palette =
    [
        Color.FromRgb(47, 129, 247), Color.FromRgb(31, 158, 143), Color.FromRgb(110, 86, 207), Color.FromRgb(42, 161, 152),
        Color.FromRgb(59, 130, 196), Color.FromRgb(138, 99, 210), Color.FromRgb(36, 138, 107), Color.FromRgb(69, 111, 232),
    ];
    private static readonly Pen TileBorder = MakePen(Color.FromArgb(0x33, 255, 255, 255), 1);
    private static readonly Pen HotBorder = MakePen(Color.FromArgb(0xFF, 255, 255, 255), 2);
    private static readonly Brush LabelBrush;
    private static readonly Brush SubLabelBrush;
    private static readonly Brush EmptyBrush = new SolidColorBrush(Color.FromRgb(20, 27, 42));

    /// <summary>
    /// Brushes and pens are frozen so the shared static instances are read-only and can be reused
    /// by every render pass without change tracking.
    /// </summary>
    static TreemapControl()
    {
        LabelBrush = new SolidColorBrush(Color.FromArgb(0xF2, 255, 255, 255));
        SubLabelBrush = new SolidColorBrush(Color.FromArgb(0xC8, 255, 255, 255));
        foreach (Brush b in new Brush[] { LabelBrush, SubLabelBrush, EmptyBrush })
            b.Freeze();
    }

    private readonly List<(FolderNode Node, Rect Rect)> _tiles = new();
    private FolderNode? _root;
    private FolderNode? _current;
    private FolderNode? _hot;
}
