using Avalonia;
using Avalonia.Controls;

namespace Peltafen.AvaloniaControls;

/// <summary>
/// A grid that places its children in order, row by row, each in the next free cell (taking Grid.ColumnSpan into account),
/// adds Auto rows as needed, and gives each child <see cref="ChildMargin"/>.
/// </summary>
public class AutoGrid : Grid
{
    public static readonly StyledProperty<int> ColumnCountProperty =
        AvaloniaProperty.Register<AutoGrid, int>(nameof(ColumnCount));

    public static readonly StyledProperty<int> RowCountProperty =
        AvaloniaProperty.Register<AutoGrid, int>(nameof(RowCount));

    public static readonly StyledProperty<Thickness> ChildMarginProperty =
        AvaloniaProperty.Register<AutoGrid, Thickness>(nameof(ChildMargin));

    protected override Type StyleKeyOverride => typeof(Grid);

    public int ColumnCount
    {
        get => GetValue(ColumnCountProperty);
        set => SetValue(ColumnCountProperty, value);
    }

    public int RowCount
    {
        get => GetValue(RowCountProperty);
        set => SetValue(RowCountProperty, value);
    }

    public Thickness ChildMargin
    {
        get => GetValue(ChildMarginProperty);
        set => SetValue(ChildMarginProperty, value);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        PlaceChildren();
        return base.MeasureOverride(constraint);
    }

    private void PlaceChildren()
    {
        while (ColumnDefinitions.Count < ColumnCount)
            ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        var columns = Math.Max(1, ColumnDefinitions.Count);
        int row = 0, column = 0;
        foreach (var child in Children)
        {
            if (!child.IsVisible)
                continue;
            var span = Math.Min(GetColumnSpan(child), columns);
            if (column + span > columns)
            {
                row++;
                column = 0;
            }

            SetRow(child, row);
            SetColumn(child, column);
            if (IsSet(ChildMarginProperty))
                child.Margin = ChildMargin;
            column += span;
        }

        var rows = Math.Max(RowCount, column == 0 ? row : row + 1);
        while (RowDefinitions.Count < rows)
            RowDefinitions.Add(new RowDefinition(GridLength.Auto));
    }
}
