/*
 * Turns a shadow study result into AutoCAD entities within a single transaction. Draw first plans
 * every day through ShadowPlan.Build, giving it the block names already in the drawing so each
 * day's block name stays distinct. It does this before writing anything, so a day with no sun
 * aborts the whole drawing. It then ensures the shadow layer and text style and outlines any
 * rectangle-picked buildings. Each day's items go into model space or into a new block definition
 * with a reference. Item creation dispatches on kind to polylines, lines or text, and text may be
 * measured with a throwaway DBText to size its background mask.
 */
using System;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SybeRa.Core;
using Autodesk.AutoCAD.Runtime;
using AcadRegion = Autodesk.AutoCAD.DatabaseServices.Region;
using Exception = System.Exception;

namespace SybeRa;

/// <summary>
/// 一日分の作図内容。一日は切り離して再作図できる単位。
/// </summary>
internal sealed record ShadowDrawnDay(
    ShadowDayInput Input, ShadowDayPlan Plan, string Handle)
{
    /// <summary>
    /// Counts only the plan items whose role is HourShadow.
    /// </summary>
    internal int ShadowLines => Plan.Items.Count(
        i => i.Role == ShadowDrawingRole.HourShadow);

    /// <summary>
    /// Counts only the plan items whose role is Range.
    /// </summary>
    internal int RangeLines => Plan.Items.Count(
        i => i.Role == ShadowDrawingRole.Range);
}

/// <summary>
/// この日、太陽の出ている時刻が一つも見つからなかった。使えない入力であって、
/// 通信などの失敗ではない。
/// </summary>
internal sealed class ShadowNoSunException : Exception
{
}

/// <summary>
/// 影の検討の結果を図面に描く。一日ごとに <see cref="ShadowPlan"/> で計画を作り、
/// 設定があれば一日を一つのブロックにまとめて影の画層に置く。
/// </summary>
internal static class ShadowDrawing
{
    /// <summary>
    /// 入力の日ごとに影を描く。どれかの日に太陽の出ている時刻が無ければ、何も描かずに
    /// <see cref="ShadowNoSunException"/> を投げる。
    /// </summary>
    /// <param name="note">注記を置く左上。null なら注記を置かない。</param>
    /// <param name="trackRecent">描いた日のブロックと図形番号を影の記録 (shadow.log) に残すか。</param>
    internal static IReadOnlyList<ShadowDrawnDay> Draw(
        Document document, ShadowDrawingInput input, ShadowPoint? note, bool trackRecent)
    {
        Database database = document.Database;
        Language language = input.DocumentLanguage;
        // A row without its own height uses the study-wide AllHeightM.
        ShadowBuilding[] buildings = [.. input.Buildings.Select(
            row => new ShadowBuilding(row.Corners, row.Height ?? input.Options.AllHeightM))];

        using Transaction transaction = database.TransactionManager.StartTransaction();
        // Existing block names are collected so that ShadowPlan.Build can avoid them.
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var names = new List<string>();
        foreach (ObjectId id in blockTable)
            names.Add(((BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead)).Name);

        // 二日目からの注記は、前の日の注記の下に続ける。
        var plans = new List<(ShadowDayInput Input, ShadowDayPlan Plan)>();
        using (UiText.Use(language))
        {
            ShadowPoint? next = note;
            foreach (ShadowDayInput day in input.Options.Days(
                input.Location, input.NorthRadians, buildings, note, language))
            {
                // Each day gets the running note point in place of the one the options produced.
                ShadowDayInput placed = day with { NotePoint = next };
                ShadowDayPlan plan = ShadowPlan.Build(placed, names);
                // Nothing has been appended yet and the transaction is never committed, so
                // throwing here leaves the drawing unchanged.
                if (plan.Legend.Count == 0)
                    throw new ShadowNoSunException();
                // The chosen name is added so that a later day in the same run cannot pick it
                // again.
                if (plan.BlockName is { } name)
                    names.Add(name);
                // The next day's note keeps the same X and moves to the Y the plan reports. For
                // example, a note at (10, 50) with NextNoteY 30 puts the following day's note at
                // (10, 30). Without a note point, next stays null.
                if (next is { } point && plan.NextNoteY is { } y)
                    next = new ShadowPoint(point.X, y);
                plans.Add((placed, plan));
            }
        }

        ObjectId layer = ImageAttacher.EnsureLayer(database, transaction, ShadowPlan.LayerName,
            ShadowPlan.NewLayerColor);
        ObjectId style;
        // The style is created under the document language, like the planning above.
        using (UiText.Use(language))
            style = ImageAttacher.EnsureJapaneseTextStyle(database, transaction);
        var model = (BlockTableRecord)transaction.GetObject(
            SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
        // 四角で指した建物は図面に無いので、その輪郭も描いておく。
        foreach (ShadowBuildingRow row in input.Buildings.Where(row => row.DrawRectangle))
            Append(model, transaction, Styled(Outline(row.Corners, 0, true), database, layer, null));

        var drawn = new List<ShadowDrawnDay>();
        foreach ((ShadowDayInput day, ShadowDayPlan plan) in plans)
        {
            // Block layouts are only produced when MakeBlocks is set. Otherwise items go straight
            // into model space.
            ShadowBlockLayout layout = ShadowBlockLayout.Create(plan, input.Options.MakeBlocks);
            BlockTableRecord space = model;
            // The block origin is set to the layout's definition base, so item coordinates are
            // relative to that point once the block is inserted.
            if (layout.Block is { } block)
            {
                // The block table was opened for read; it is upgraded only before the first new
                // block.
                if (!blockTable.IsWriteEnabled) blockTable.UpgradeOpen();
                space = new BlockTableRecord
                {
                    Name = plan.BlockName!,
                    Origin = new Point3d(block.DefinitionBase.X, block.DefinitionBase.Y, 0),
                };
                blockTable.Add(space);
                transaction.AddNewlyCreatedDBObject(space, true);
            }

            // Records the first appended entity so the day has a handle to refer to; with a block,
            // the reference replaces it.
            ObjectId first = ObjectId.Null;
            foreach (ShadowDrawingItem item in layout.Items)
            {
                ObjectId id = Append(space, transaction, Create(database, item, layer, style,
                    input.Options.MaskText, language));
                if (first.IsNull) first = id;
            }

            if (layout.Block is { } placement)
            {
                var reference = new BlockReference(
                    new Point3d(placement.InsertionPoint.X, placement.InsertionPoint.Y, 0), space.ObjectId);
                reference.SetDatabaseDefaults(database);
                reference.LayerId = layer;
                reference.ScaleFactors = new Scale3d(placement.Scale);
                reference.Rotation = placement.RotationRadians;
                first = Append(model, transaction, reference);
            }

            // An empty handle marks a day that produced no entities.
            drawn.Add(new ShadowDrawnDay(day, plan, first.IsNull ? "" : first.Handle.ToString()));
        }
        transaction.Commit();

        // Logging happens only after the commit, so only drawn days are recorded.
        if (trackRecent)
        {
            foreach (ShadowDrawnDay day in drawn)
                ShadowCommands.WriteLog($"日影図 {day.Plan.BlockName} を描きました({day.Handle})。");
        }
        return drawn;
    }

    /// <summary>
    /// Adds the entity to the space and registers it with the transaction so it is committed or
    /// discarded with the rest.
    /// </summary>
    private static ObjectId Append(BlockTableRecord space, Transaction transaction, Entity entity)
    {
        ObjectId id = space.AppendEntity(entity);
        transaction.AddNewlyCreatedDBObject(entity, true);
        return id;
    }

    /// <summary>
    /// Every vertex has zero bulge and equal start and end width, so segments are straight and of
    /// constant width.
    /// </summary>
    private static Polyline Outline(IReadOnlyList<ShadowPoint> points, double width, bool closed)
    {
        var outline = new Polyline();
        for (int i = 0; i < points.Count; i++)
            outline.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0, width, width);
        outline.Closed = closed;
        return outline;
    }

    private static Entity Styled(Entity entity, Database database, ObjectId layer, int? color)
    {
        entity.SetDatabaseDefaults(database);
        entity.LayerId = layer;
        // A null color leaves the entity ByLayer (index 256), so it follows the shadow layer's
        // color.
        entity.Color = color is { } index
            ? Color.FromColorIndex(ColorMethod.ByAci, (short)index)
            : Color.FromColorIndex(ColorMethod.ByLayer, 256);
        return entity;
    }

    private static Entity Create(Database database, ShadowDrawingItem item, ObjectId layer, ObjectId style,
        bool maskText, Language language)
    {
        switch (item.Kind)
        {
            case ShadowDrawingKind.Polyline:
                return Styled(Outline(item.Points, item.Width, item.Closed), database, layer, item.Color);
            case ShadowDrawingKind.Line:
                // Only the first two points are used for a line.
                return Styled(new Line(
                    new Point3d(item.Points[0].X, item.Points[0].Y, 0),
                    new Point3d(item.Points[1].X, item.Points[1].Y, 0)), database, layer, item.Color);
            default:
                // Any kind other than polyline or line is drawn as text.
                return Text(database, item, layer, style, maskText, language);
        }
    }

    // 文字は日本語の書体で書く。縁取りは MText の背景で付け、その位置は一度置いた DBText の字の箱で決める。
    private static Entity Text(Database database, ShadowDrawingItem item, ObjectId layer, ObjectId style,
        bool maskText, Language language)
    {
        bool fallback = DrawingTextFont.NeedsFallback(item.Text, language);
        ShadowTextBox? box = null;
        // The measuring DBText is never added to the database and is disposed by the using
        // declaration. Only its geometric extents are kept as the box.
        if (ShadowTextEntity.NeedsTextBox(item, maskText, fallback))
        {
            using DBText measure = Single(database, style, item.Points[0], item.TextHeight, item.Text);
            Extents3d extents = measure.GeometricExtents;
            box = new ShadowTextBox(new ShadowPoint(extents.MinPoint.X, extents.MinPoint.Y),
                new ShadowPoint(extents.MaxPoint.X, extents.MaxPoint.Y));
        }

        ShadowTextEntityPlan plan = ShadowTextEntity.Create(item, maskText, fallback, 0, box);
        // Plain single-line text needs no MText features and goes out as a DBText with the plan's
        // position and height.
        if (plan.Kind == ShadowTextEntityKind.DbText)
            return Styled(Single(database, style, plan.Location, plan.Height, plan.Contents),
                database, layer, plan.Color);

        var text = new MText();
        text.SetDatabaseDefaults(database);
        text.TextStyleId = style;
        // Font fallback formatting is applied to the contents only when the plan asks for it.
        text.Contents = plan.FormatFallback ? DrawingTextFont.Format(plan.Contents, language) : plan.Contents;
        text.TextHeight = plan.Height;
        // Any attachment other than TopLeft becomes BottomLeft.
        text.Attachment = plan.Attachment == ShadowTextAttachment.TopLeft
            ? AttachmentPoint.TopLeft : AttachmentPoint.BottomLeft;
        text.Location = new Point3d(plan.Location.X, plan.Location.Y, 0);
        if (plan.Mask)
            DrawingTextMask.Apply(text);
        return Styled(text, database, layer, plan.Color);
    }

    /// <summary>
    /// Creates a DBText with the given style, insertion point and height, using the database
    /// defaults for everything else.
    /// </summary>
    private static DBText Single(Database database, ObjectId style, ShadowPoint at, double height, string value)
    {
        var text = new DBText();
        text.SetDatabaseDefaults(database);
        text.TextStyleId = style;
        text.Position = new Point3d(at.X, at.Y, 0);
        text.Height = height;
        text.TextString = value;
        return text;
    }
}
