/*
 * Turns a row-major grid of labels into closed outlines, giving one list of rings per label.
 * Wherever a labelled cell meets another label or the grid border, its side becomes a directed
 * edge between grid corners, keyed by label and start corner. When two edges leave one corner, the
 * second is held apart. Walks then follow and consume these edges until no edge leaves the current
 * corner. Each closed walk is reduced to its turning corners and scaled to view coordinates.
 */
#nullable disable

namespace SybeRa.Core;

/// <summary>
/// ラベルの格子の境目をたどって、ラベルごとの閉路を多角形として返します。
/// 一直線上の途中の角は捨て、向きの変わる角だけを残します。
/// </summary>
internal static class RoofFaceContours
{
    /// <summary>
    /// 格子のラベルから境目の辺を引いて、ラベルごとの閉路を返します。
    /// ラベルは 1 から <paramref name="labels"/> までで、それ以外の格子は飛ばします。
    /// </summary>
    public static List<IReadOnlyList<ViewPoint>>[] Trace(
        int[] raster, int columns, int rows, int labels, double step, double maxX, double maxY)
    {
        // Slot label − 1 holds that label's rings, and every slot starts as an empty list, so even
        // the early return below yields no null slots.
        List<IReadOnlyList<ViewPoint>>[] rings = new List<IReadOnlyList<ViewPoint>>[labels];
        for (int index = 0; index < labels; index++)
        {
            rings[index] = [];
        }
        if (labels == 0 || columns <= 0 || rows <= 0)
        {
            return rings;
        }

        // Keys are label × corners + corner, in long so the product cannot overflow int; with 2
        // columns and 1 row there are 3 × 2 = 6 corners, so corner 4 of label 1 has key 10 and
        // dividing back gives label 1, remainder 4.
        long corners = (long)(columns + 1) * (rows + 1);
        // ラベルと角の組から次の角への辺です。同じ角から 2 本の辺が出るときは
        // 2 本目を代わりの向かいとして持ちます。
        Dictionary<long, int> target = new Dictionary<long, int>();
        Dictionary<long, int> altTarget = new Dictionary<long, int>();

        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                int label = raster[row * columns + column];
                if (label <= 0 || label > labels)
                {
                    continue;
                }
                // Each cell adds its sides in one turning order (top rightwards, right downwards,
                // bottom leftwards, left upwards), so a label's edges chain into closed loops, and
                // a side between two cells of the same label is never added.
                if (row == 0 || raster[(row - 1) * columns + column] != label)
                {
                    AddEdge(label, CornerKey(column, row), CornerKey(column + 1, row));
                }
                if (column == columns - 1 || raster[row * columns + column + 1] != label)
                {
                    AddEdge(label, CornerKey(column + 1, row), CornerKey(column + 1, row + 1));
                }
                if (row == rows - 1 || raster[(row + 1) * columns + column] != label)
                {
                    AddEdge(label, CornerKey(column + 1, row + 1), CornerKey(column, row + 1));
                }
                if (column == 0 || raster[row * columns + column - 1] != label)
                {
                    AddEdge(label, CornerKey(column, row + 1), CornerKey(column, row));
                }
            }
        }

        // Keys are copied first because walks remove entries from target; the inner loop repeats
        // while the start corner still has an unused outgoing edge.
        foreach (long start in target.Keys.ToArray())
        {
            while (target.TryGetValue(start, out int first))
            {
                int label = (int)(start / corners);
                int startCorner = (int)(start % corners);
                List<int> path = [startCorner];
                int previous = startCorner;
                int current = first;
                Mark(label * corners + startCorner, first);
                while (true)
                {
                    path.Add(current);
                    long next = label * corners + current;
                    if (!target.TryGetValue(next, out int chosen))
                    {
                        break;
                    }
                    // At a corner with two outgoing edges, the main edge is kept only if it is the
                    // (x, y) → (−y, x) quarter turn of the incoming step: arriving with (1, 0), a
                    // next step (0, 1) is kept, while (0, −1) sends the walk along the
                    // alternative.
                    if (altTarget.TryGetValue(next, out int alternative))
                    {
                        (int fromColumn, int fromRow) = Direction(previous, current);
                        (int toColumn, int toRow) = Direction(current, chosen);
                        // 決まった回り方で曲がるときはそのまま、それ以外は代わりの向かいを取ります。
                        chosen = toColumn == -fromRow && toRow == fromColumn ? chosen : alternative;
                    }
                    Mark(next, chosen);
                    previous = current;
                    current = chosen;
                }
                // A ring is kept only if it ends at its start and has at least four edges; a
                // single cell gives five entries: the start, three corners, and the start again.
                if (path.Count >= 5 && path[^1] == startCorner)
                {
                    rings[label - 1].Add(PathPoints(path));
                }
            }
        }
        return rings;

        // ラベルと始めの角を鍵にして、終わりの角への辺を足します。
        void AddEdge(int label, int from, int to)
        {
            long key = label * corners + from;
            if (!target.TryAdd(key, to))
            {
                // 同じ角から出る 2 本目の辺です。
                altTarget[key] = to;
            }
        }

        // Corners are numbered row-major with columns + 1 per row, so with 2 columns, corner (1,
        // 1) is 1 × 3 + 1 = 4.
        int CornerKey(int column, int row) => row * (columns + 1) + column;

        // たどった辺を消します。代わりの向かいが残っていれば、それを次の向かいにします。
        void Mark(long key, int chosen)
        {
            // If the walked edge was the main one, a waiting alternative takes its place; if the
            // walk took the alternative, only that is dropped and the main edge stays for a later
            // walk.
            if (target[key] == chosen)
            {
                if (altTarget.Remove(key, out int alternative))
                {
                    target[key] = alternative;
                }
                else
                {
                    target.Remove(key);
                }
            }
            else
            {
                altTarget.Remove(key);
            }
        }

        (int Column, int Row) Direction(int from, int to)
            => (to % (columns + 1) - from % (columns + 1), to / (columns + 1) - from / (columns + 1));

        IReadOnlyList<ViewPoint> PathPoints(List<int> path)
        {
            // The last entry repeats the first, so segments counts distinct corners, and position
            // 0 takes its incoming step from the corner before the closing one.
            int segments = path.Count - 1;
            List<ViewPoint> points = [];
            for (int position = 0; position < segments; position++)
            {
                (int fromColumn, int fromRow) =
                    Direction(path[(position + segments - 1) % segments], path[position]);
                (int toColumn, int toRow) = Direction(path[position], path[position + 1]);
                // 向きの変わる角だけを残して直線の途中の角を捨てる。
                if (fromColumn != toColumn || fromRow != toRow)
                {
                    // With step 0.5 and caps not reached, a one-cell ring at the origin gives (0,
                    // 0), (0.5, 0), (0.5, 0.5), (0, 0.5).
                    int corner = path[position];
                    points.Add(new ViewPoint(
                        Math.Min(corner % (columns + 1) * step, maxX),
                        Math.Min(corner / (columns + 1) * step, maxY)));
                }
            }
            return points;
        }
    }
}
