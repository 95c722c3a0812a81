namespace Dravitix;

/// <summary>여러 기기 창을 나눠 둘 자리를 계산한다.</summary>
public static class WindowGrid
{
    /// <summary>area를 count개 자리로 나눈다. perRow가 0이면 열 수는 count의 올림 제곱근이고,
    /// 0보다 크면 한 줄에 넣을 수를 호출부가 정한다.</summary>
    public static List<GridRect> Cells(int count, GridRect area, int perRow = 0)
    {
        var cells = new List<GridRect>();
        if (count <= 0)
        {
            return cells;
        }

        var side = 1;
        // For example, count 5 gives side 3, which means 2 rows; the last row is left partly
        // empty.
        while (side * side < count)
        {
            side++;
        }

        // 호출부가 정해도 열 수는 count를 넘지 않는다.
        if (perRow > 0)
        {
            side = Math.Min(perRow, count);
        }

        // Ceiling division, so that every cell is placed.
        var rows = (count + side - 1) / side;
        var cellWidth = area.Width / side;
        var cellHeight = area.Height / rows;
        for (var i = 0; i < count; i++)
        {
            cells.Add(new GridRect(area.X + i % side * cellWidth, area.Y + i / side * cellHeight, cellWidth, cellHeight));
        }

        return cells;
    }

    /// <summary>창 테두리(chrome)를 뺀 안쪽에 화면 비율을 지켜 맞추고, 자리 가운데에 둔다.</summary>
    public static GridRect Fit(GridRect cell, int displayWidth, int displayHeight, double chromeWidth, double chromeHeight)
    {
        // Inner space is clamped to at least 1 so that a cell smaller than the chrome still gives
        // a positive scale. A zero display size would divide by zero here.
        var scale = Math.Min(Math.Max(cell.Width - chromeWidth, 1) / displayWidth, Math.Max(cell.Height - chromeHeight, 1) / displayHeight);
        var width = Math.Round(displayWidth * scale) + chromeWidth;
        var height = Math.Round(displayHeight * scale) + chromeHeight;
        // The result may be larger than the cell when the clamp applies, and centering then gives
        // negative offsets.
        return new GridRect(cell.X + Math.Round((cell.Width - width) / 2), cell.Y + Math.Round((cell.Height - height) / 2), width, height);
    }
}
