/*
 * Writes a processed photo into a folder beside the drawing and inserts it into model space as a
 * raster image whose lower-left corner is at origin, sized in millimetres from its pixels and
 * source.PixelSizeM. It then adds attribution text, a rotated north-arrow block with its label,
 * and the roof drawing items, and stores capture, source and placement XData on the photo. North
 * symbols can also be placed on paper sheets. All database work happens in one transaction. If any
 * step throws, the image file written by this call is deleted and the exception is rethrown.
 * Layers, the north block and the text style are created on demand and reused when they already
 * exist.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using SybeRa.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SybeRa;

public static partial class ImageAttacher {
  public const string PhotoLayer = "SYBERA_写真";
  public const string AttributionLayer = "SYBERA_出典";
  public const string NorthLayer = "SYBERA_方位";
  public const string NorthBlockName = "SYBERA_NORTH_2";
  public const string HeightLayer = "SYBERA_高さ";
  public const double RoofMarkRadiusRatio = 0.35;
  public const double NorthSizeRatio = 0.08;
  public const double NorthLabelGapRatio = 0.95;

  /// <summary>
  /// Formats text for UiText.CurrentLanguage, which the main Attach sets from the document language
  /// for the length of the call, so every note follows that language.
  /// </summary>
  private static string DrawingContents(string text) {
    return DrawingTextFont.Format(text, UiText.CurrentLanguage);
  }

  /// <summary>
  /// Forwards with the default north symbol style.
  /// </summary>
  public static AttachResult Attach(Database database, string drawingPath,
    ImageFolder folder, ProcessedImage image, FetchedImage source,
    double headingDeg, Point3d origin, NorthReference northReference,
    RoofAnnotations roof) {
    return Attach(database, drawingPath, folder, image, source, headingDeg,
      origin, northReference, roof, NorthSymbols.Default);
  }

  /// <summary>
  /// Forwards with no paper sheet, no paper positions, no bounds capture and the system clock.
  /// </summary>
  public static AttachResult Attach(Database database, string drawingPath,
    ImageFolder folder, ProcessedImage image, FetchedImage source,
    double headingDeg, Point3d origin, NorthReference northReference,
    RoofAnnotations roof, NorthSymbolStyle symbol) {
    return Attach(database, drawingPath, folder, image, source, headingDeg,
      origin, northReference, roof, symbol, null,
      null, false,
      null);
  }

  /// <summary>
  /// 写真を図面の横のフォルダへ書き、ラスターとして <paramref name="origin"/> を左下に貼る。
  /// 出典、方位記号とその注記、屋根の高さの印を添え、写真には撮影情報・出所・位置の XData を残す。
  /// 用紙の指定があれば用紙にも方位記号を置く。
  /// </summary>
  /// <param name="zonesArePhotoProportional">写真に添えた図形の占める範囲を <see cref="AttachResult.Bounds"/> に返すか
  /// (写しを並べるとき、次の写真も同じ割合で範囲を占める)。</param>
  /// <param name="now">取得時刻が無い写真に記す時刻。null なら現在の時刻。</param>
  public static AttachResult Attach(Database database, string drawingPath,
    ImageFolder folder, ProcessedImage image, FetchedImage source,
    double headingDeg, Point3d origin, NorthReference northReference,
    RoofAnnotations roof, NorthSymbolStyle symbol, string? paperSheet,
    IReadOnlyList<PaperNorthPosition>? paperPositions,
    bool zonesArePhotoProportional = false, Func<DateTimeOffset>? now = null) {
    using UiText.LanguageScope language = UiText.Use(
      roof.DocumentLanguage ?? DocumentText.OutputLanguage);
    // The folder must exist before the FileStream below creates the file; creating it is harmless
    // when it already exists.
    System.IO.Directory.CreateDirectory(folder.Path);
    // Stays empty until the file is actually opened, so the catch block deletes nothing when the
    // failure comes earlier.
    string imagePath = "";
    try {
      using Transaction transaction =
        database.TransactionManager.StartTransaction();
      // The image dictionary is created on first use.
      ObjectId dictionaryId = RasterImageDef.GetImageDictionary(database);
      if (dictionaryId.IsNull)
        dictionaryId = RasterImageDef.CreateImageDictionary(database);
      var dictionary = (DBDictionary)transaction.GetObject(dictionaryId,
        OpenMode.ForWrite);
      // The name must be free both as a key in the image dictionary and as a file in the folder.
      string name = NewImageName(source.Center, folder.Path, dictionary);
      string path = System.IO.Path.Combine(folder.Path, name + image.Extension);
      // CreateNew throws instead of overwriting, and imagePath is set only after the open
      // succeeds, so a rollback never deletes a file this call did not create.
      using (var file = new System.IO.FileStream(path,
          System.IO.FileMode.CreateNew, System.IO.FileAccess.Write)) {
        imagePath = path;
        file.Write(image.Bytes, 0, image.Bytes.Length);
      }

      // Drawing units are millimetres; the sizes come from the pixel counts and the ground size of
      // one pixel.
      double widthMm = ImageGeometry.LengthMm(image.WidthPx, source.PixelSizeM);
      double heightMm = ImageGeometry.LengthMm(image.HeightPx,
        source.PixelSizeM);
      // Maps offsets measured from the photo's lower-left corner to model coordinates, keeping
      // origin.Z.
      Point3d Local(double x, double y) =>
        new Point3d(origin.X + x, origin.Y + y, origin.Z);

      var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId,
        OpenMode.ForRead);
      var model = (BlockTableRecord)transaction.GetObject(
        blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
      // Collects the annotation entities for CaptureModelBounds; the photo is appended directly
      // and is not in this list.
      var added = new List<Entity>();
      ObjectId Add(Entity entity) {
        ObjectId id = model.AppendEntity(entity);
        transaction.AddNewlyCreatedDBObject(entity, true);
        added.Add(entity);
        return id;
      }

      // 写真
      ObjectId photoLayer = EnsureLayer(database, transaction, PhotoLayer);
      // The definition is first loaded from the absolute path; StoreRelativePath may switch it to
      // a relative reference afterwards.
      var definition = new RasterImageDef { SourceFileName = imagePath };
      definition.Load();
      ObjectId definitionId = dictionary.SetAt(name, definition);
      transaction.AddNewlyCreatedDBObject(definition, true);
      var photo = new RasterImage();
      photo.SetDatabaseDefaults(database);
      photo.ImageDefId = definitionId;
      // With unrotated U and V vectors of widthMm and heightMm, the image covers the rectangle
      // from origin to origin + (widthMm, heightMm).
      photo.Orientation = new CoordinateSystem3d(origin,
        new Vector3d(widthMm, 0, 0), new Vector3d(0, heightMm, 0));
      photo.ImageTransparency = image.HasTransparency;
      photo.LayerId = photoLayer;
      ObjectId photoId = model.AppendEntity(photo);
      transaction.AddNewlyCreatedDBObject(photo, true);
      // Reactors are enabled before the image is associated with its definition.
      RasterImage.EnableReactors(true);
      photo.AssociateRasterDef(definition);
      // Resolving the full path first means a relative drawingPath still yields a directory.
      string drawingDirectory = System.IO.Path.GetDirectoryName(
        System.IO.Path.GetFullPath(drawingPath))!;
      // The value reported back is the relative reference if the image loads through it, and the
      // absolute path otherwise.
      string storedPath = StoreRelativePath(definition, drawingDirectory,
        imagePath);

      // 出典
      double textHeight = RoofDrawingPlan.TextHeight(widthMm);
      string attribution = DocumentText.Attribution(source);
      ObjectId attributionLayer = EnsureLayer(database, transaction,
        AttributionLayer);
      // The attribution sits near the lower-left corner, inset by the same fraction of the text
      // height on both axes.
      Add(NoteText(database, attribution, textHeight,
        Local(textHeight * RoofHeights.AttributionOffsetRatio,
          textHeight * RoofHeights.AttributionOffsetRatio), attributionLayer));

      // 方位記号と、どの北かの注記
      double northRotationDeg = NorthReferences.ArrowRotationDeg(northReference,
        source.GridConvergenceDeg, headingDeg, source.Center);
      ObjectId northLayer = EnsureLayer(database, transaction, NorthLayer);
      ObjectId northBlock = EnsureNorthBlock(database, transaction, blockTable,
        symbol);
      (double northX, double northY) = RoofDrawingPlan.NorthCenter(widthMm,
        heightMm);
      var north = new BlockReference(Local(northX, northY), northBlock);
      north.SetDatabaseDefaults(database);
      north.LayerId = northLayer;
      north.ScaleFactors = new Scale3d(RoofDrawingPlan.NorthSize(widthMm,
        heightMm));
      // Degrees are converted to radians and normalised into [0, 2π).
      north.Rotation = NormalizeRadians(northRotationDeg * Math.PI / 180);
      Add(north);
      string northLabel = NorthReferences.DrawingLabel(northReference);
      (double labelX, double labelY) = RoofDrawingPlan.NorthLabelTop(widthMm,
        heightMm);
      // Shifting left by half the estimated text width centres the label on labelX, and the
      // TopLeft attachment set next makes labelY its top edge.
      MText label = NoteText(database, northLabel, textHeight,
        Local(labelX - RoofHeightText.EstimatedWidth(northLabel, textHeight) / 2,
          labelY), northLayer);
      label.Attachment = AttachmentPoint.TopLeft;
      Add(label);
      // Tags the label with its north reference so it can be recognised and read back later.
      NorthLabelXData.Write(database, transaction, label, northReference);

      // 屋根の高さの印、免責、集計の行
      ObjectId heightLayer = ObjectId.Null;
      foreach (RoofDrawingItem item in RoofDrawingPlan.Build(roof, attribution,
          northLabel, northRotationDeg, widthMm, heightMm, symbol)) {
        // Every item other than a height item goes on the attribution layer.
        ObjectId layer = attributionLayer;
        if (item.Layer == RoofDrawingLayer.Height) {
          if (heightLayer.IsNull)
            heightLayer = EnsureLayer(database, transaction, HeightLayer);
          layer = heightLayer;
        }
        Add(RoofItem(database, item, layer, Local));
      }

      // 写真の XData: 撮影情報、出所、位置
      PhotoInfoXDataStore.Write(database, transaction, photo, new PhotoInfo(
        source.FetchedAt ?? (now ?? (() => DateTimeOffset.UtcNow))(),
        string.IsNullOrEmpty(source.ImageryDate) ? null : source.ImageryDate));
      PhotoSourceXDataStore.Write(database, transaction, photo, source.Source);
      // Placement XData is written only when a placement can be created from the source and the
      // image plan.
      HazardPhotoPlacement? placement = HazardPhotoPlacement.TryCreate(source,
        image.Plan);
      if (placement != null)
        HazardPhotoXData.Write(database, transaction, photo, placement);

      // 用紙の方位記号。用紙名だけの古い指定は、その用紙に載せる行として扱う。
      if (paperPositions != null)
        PaperNorthAttacher.SavePositions(database, transaction, paperPositions);
      foreach (PaperNorthPosition position in paperPositions
          ?? PaperNorthPositions.Legacy(paperSheet)) {
        // Disabled positions are skipped.
        if (position.Enabled)
          PaperNorthAttacher.Attach(database, transaction, position.Sheet,
            northBlock, northLayer, northRotationDeg, position);
      }

      // Extents are read before Commit, while the new entities are still open in the transaction.
      HazardViewBounds bounds = CaptureModelBounds(zonesArePhotoProportional,
        added, origin, widthMm, heightMm);
      transaction.Commit();
      return new AttachResult(imagePath, storedPath, widthMm, heightMm,
          northRotationDeg, northReference) {
        PhotoId = photoId,
        Placement = placement!,
        Bounds = bounds
      };
    } catch {
      // By this point the uncommitted transaction has been disposed, which rolls back the database
      // changes; only the file needs explicit cleanup.
      TryDelete(imagePath);
      throw;
    }
  }

  /// <summary>
  /// Builds one entity from a plan item whose points are offsets from the photo origin. A circle
  /// uses SizeMm as its radius, a polygon is a closed polyline through all points, and a line joins
  /// the first two points. Any other kind becomes an MText with SizeMm as its height, returned
  /// early because NoteText has already applied defaults and the layer.
  /// </summary>
  private static Entity RoofItem(Database database, RoofDrawingItem item,
      ObjectId layer, Func<double, double, Point3d> local) {
    Point3d At(int index) => local(item.Points[index].X, item.Points[index].Y);
    Entity entity;
    switch (item.Kind) {
      case RoofDrawingKind.Circle:
        entity = new Circle(At(0), Vector3d.ZAxis, item.SizeMm);
        break;
      case RoofDrawingKind.Polygon:
        var polygon = new Polyline();
        for (int index = 0; index < item.Points.Count; index++)
          polygon.AddVertexAt(index, new Point2d(At(index).X, At(index).Y),
            0, 0, 0);
        polygon.Closed = true;
        entity = polygon;
        break;
      case RoofDrawingKind.Line:
        entity = new Autodesk.AutoCAD.DatabaseServices.Line(At(0), At(1));
        break;
      default:
        MText text = NoteText(database, item.Text, item.SizeMm, At(0), layer);
        if (item.Kind == RoofDrawingKind.PlainText) {
          // 集計の行は左上で揃え、縁取りはしない。
          text.Attachment = AttachmentPoint.TopLeft;
          text.BackgroundFill = false;
        }
        return text;
    }
    entity.SetDatabaseDefaults(database);
    entity.LayerId = layer;
    return entity;
  }

  /// <summary>
  /// Defaults are applied first so the explicit settings override them. Each note is black,
  /// anchored bottom-left and masked. ApplyDocumentStyle uses TopTransaction, so this needs an open
  /// transaction, as it has inside Attach.
  /// </summary>
  private static MText NoteText(Database database, string text,
      double height, Point3d location, ObjectId layer) {
    var note = new MText();
    note.SetDatabaseDefaults(database);
    ApplyDocumentStyle(note, database, database.TransactionManager.TopTransaction);
    note.Contents = DrawingContents(text);
    note.TextHeight = height;
    note.Attachment = AttachmentPoint.BottomLeft;
    note.Location = location;
    note.LayerId = layer;
    note.Color = Color.FromRgb(0, 0, 0);
    DrawingTextMask.Apply(note);
    return note;
  }

  /// <summary>
  /// Returns null when bounds are not requested. Otherwise it passes each added entity's geometric
  /// extents and the photo's origin and axes to HazardZoomWindow.Calculate.
  /// </summary>
  private static HazardViewBounds CaptureModelBounds(bool includeBounds,
      IReadOnlyList<Entity> modelEntities, Point3d origin,
      double widthMm, double heightMm) {
    if (!includeBounds) return null;
    var bounds = modelEntities.Select(entity => {
      Extents3d extents = entity.GeometricExtents;
      return new HazardViewBounds(
        new HazardVector3(extents.MinPoint.X, extents.MinPoint.Y,
          extents.MinPoint.Z),
        new HazardVector3(extents.MaxPoint.X, extents.MaxPoint.Y,
          extents.MaxPoint.Z));
    }).ToArray();
    return HazardZoomWindow.Calculate(
      new HazardOrientation(
        new HazardVector3(origin.X, origin.Y, origin.Z),
        new HazardVector3(widthMm, 0, 0),
        new HazardVector3(0, heightMm, 0)),
      null, bounds);
  }

  /// <summary>
  /// Candidate names are rejected when they are already dictionary keys or when the candidate file
  /// already exists in the folder.
  /// </summary>
  private static string NewImageName(LatLng center, string linkDirectory,
    DBDictionary dictionary) {
    return PhotoImageNames.Next(center,
      name => dictionary.Contains(name),
      fileName => System.IO.File.Exists(
        System.IO.Path.Combine(linkDirectory, fileName)),
      null);
  }

  /// <summary>
  /// An empty path means no file was created. Only I/O and access errors are swallowed, so the
  /// exception that triggered the rollback is the one rethrown.
  /// </summary>
  private static void TryDelete(string path) {
    try {
      if (path.Length > 0 && System.IO.File.Exists(path))
        System.IO.File.Delete(path);
    } catch (System.Exception error) when (
      error is System.IO.IOException
      || error is System.UnauthorizedAccessException) { }
  }

  /// <summary>
  /// Keeps the relative reference only if the definition actually loads through it. A null
  /// reference, a failed load or an AutoCAD exception all fall back to the absolute path, which is
  /// reloaded.
  /// </summary>
  internal static string StoreRelativePath(RasterImageDef definition,
    string drawingDirectory, string imagePath) {
    try {
      string relative = ImageFolders.RelativeReference(
        drawingDirectory, imagePath);
      if (relative != null) {
        definition.SourceFileName = relative;
        definition.Load();
        if (definition.IsLoaded) return relative;
      }
    } catch (Autodesk.AutoCAD.Runtime.Exception) { }
    definition.SourceFileName = imagePath;
    definition.Load();
    return imagePath;
  }

  /// <summary>
  /// <paramref name="name"/> の画層。無ければ作り、<paramref name="newLayerColor"/> があればその色にする
  /// (有る画層の色は変えない)。
  /// </summary>
  internal static ObjectId EnsureLayer(Database database,
      Transaction transaction, string name, short? newLayerColor = null) {
    var layers = (LayerTable)transaction.GetObject(database.LayerTableId,
      OpenMode.ForRead);
    if (layers.Has(name)) {
      var existing = (LayerTableRecord)transaction.GetObject(layers[name],
        OpenMode.ForRead);
      // An existing layer that is off or frozen is turned on and thawed so the new entities are
      // visible; its colour is left unchanged.
      if (existing.IsOff || existing.IsFrozen) {
        existing.UpgradeOpen();
        existing.IsOff = false;
        existing.IsFrozen = false;
      }
      return existing.ObjectId;
    }
    // The table is opened for write only when a layer has to be added.
    layers.UpgradeOpen();
    var record = new LayerTableRecord { Name = name };
    if (newLayerColor is short color)
      record.Color = Color.FromColorIndex(ColorMethod.ByAci, color);
    ObjectId id = layers.Add(record);
    transaction.AddNewlyCreatedDBObject(record, true);
    return id;
  }

  /// <summary>
  /// Japanese uses the base definition and other languages use a localised one. The block name
  /// comes from that definition, so each variant has its own block, and an existing block with that
  /// name is reused without checking its contents.
  /// </summary>
  private static ObjectId EnsureNorthBlock(Database database,
      Transaction transaction, BlockTable blockTable,
      NorthSymbolStyle symbol) {
    NorthSymbolDefinition definition = NorthSymbols.Define(symbol);
    if (UiText.CurrentLanguage != Language.Japanese)
      definition = NorthSymbols.ForDrawing(symbol, UiText.CurrentLanguage);
    if (blockTable.Has(definition.BlockName))
      return blockTable[definition.BlockName];
    blockTable.UpgradeOpen();
    var block = new BlockTableRecord {
      Name = definition.BlockName,
      Origin = Point3d.Origin
    };
    ObjectId blockId = blockTable.Add(block);
    transaction.AddNewlyCreatedDBObject(block, true);
    foreach (NorthSymbolItem item in definition.Items) {
      Point3d At(int index) => new Point3d(item.Points[index].X,
        item.Points[index].Y, 0);
      Entity entity;
      switch (item.Kind) {
        case NorthSymbolKind.Circle:
          entity = new Circle(At(0), Vector3d.ZAxis, item.Size);
          break;
        case NorthSymbolKind.Line:
          entity = new Autodesk.AutoCAD.DatabaseServices.Line(At(0), At(1));
          break;
        case NorthSymbolKind.Outline:
          var polyline = new Polyline();
          for (int index = 0; index < item.Points.Count; index++)
            polyline.AddVertexAt(index, new Point2d(item.Points[index].X,
              item.Points[index].Y), 0, 0, 0);
          polyline.Closed = true;
          entity = polyline;
          break;
        case NorthSymbolKind.Fill:
          // Three points give a filled triangle.
          entity = new Solid(At(0), At(1), At(2));
          break;
        case NorthSymbolKind.Text:
          entity = new DBText();
          break;
        default:
          // An unknown item kind aborts the call, which rolls back Attach.
          throw new InvalidOperationException(
            UiText.Get("ImageAttacher.Text004", Language.Japanese));
      }
      entity.SetDatabaseDefaults(database);
      // Entities on layer 0 with colour index 0 (ByBlock) take their layer and colour from each
      // block reference.
      entity.Layer = "0";
      entity.ColorIndex = 0;
      if (item.HasStroke)
        entity.LineWeight = (LineWeight)definition.LineWeightHundredthsMm;
      block.AppendEntity(entity);
      transaction.AddNewlyCreatedDBObject(entity, true);
      if (entity is DBText north) {
        // The width factor is item.Width / (item.Size × k), with k = 0.5 for "N" and 1 otherwise;
        // for example Width 2 and Size 4 give 1.0 for "N" and 0.5 for other text.
        if (symbol != NorthSymbolStyle.ArrowN) {
          north.TextStyleId = EnsureNorthTextStyle(database, transaction);
          north.WidthFactor = item.Width
            / (item.Size * (item.Text == "N" ? 0.5 : 1));
        }
        north.TextString = item.Text;
        north.Height = item.Size;
        // With non-left alignment, the text is placed through AlignmentPoint, and AdjustAlignment
        // then recomputes its position.
        north.HorizontalMode = TextHorizontalMode.TextCenter;
        north.VerticalMode = TextVerticalMode.TextBottom;
        north.AlignmentPoint = At(0);
        north.AdjustAlignment(database);
      }
    }
    return blockId;
  }

  private static void ApplyDocumentStyle(MText text, Database database,
      Transaction transaction) {
    // Only Korean notes get the custom style; other languages keep the database's current style.
    if (UiText.CurrentLanguage == Language.Korean)
      text.TextStyleId = EnsureNorthTextStyle(database, transaction);
  }

  /// <summary>
  /// Delegates to the north text style, which still depends on the current language.
  /// </summary>
  internal static ObjectId EnsureJapaneseTextStyle(Database database,
      Transaction transaction) {
    return EnsureNorthTextStyle(database, transaction);
  }

  /// <summary>
  /// Probes baseName, baseName_1, baseName_2 and so on, returning the first existing style that is
  /// compatible with the current language. An incompatible style is left alone and the next name is
  /// tried, and the first free name gets a new record. For example, an incompatible baseName and no
  /// baseName_1 create baseName_1. The loop ends only by returning.
  /// </summary>
  private static ObjectId EnsureNorthTextStyle(Database database,
      Transaction transaction) {
    string baseName = UiText.CurrentLanguage == Language.Korean
      ? "SYBERA_NORTH_KOREAN"
      : "SYBERA_NORTH_JAPANESE";
    var styles = (TextStyleTable)transaction.GetObject(
      database.TextStyleTableId, OpenMode.ForRead);
    for (int suffix = 0; ; suffix++) {
      string name = suffix == 0 ? baseName
        : baseName + "_" + suffix.ToString(
          CultureInfo.InvariantCulture);
      if (styles.Has(name)) {
        var existing = (TextStyleTableRecord)transaction.GetObject(
          styles[name], OpenMode.ForRead);
        var font = existing.Font;
        var current = new NorthTextStyle(
          font.TypeFace, existing.FileName, existing.BigFontFileName,
          font.Bold, font.Italic, font.CharacterSet, font.PitchAndFamily,
          existing.XScale, existing.TextSize, existing.ObliquingAngle,
          existing.IsVertical, existing.IsShapeFile,
          (existing.FlagBits & 2) != 0, (existing.FlagBits & 4) != 0);
        if (NorthTextStyles.Compatible(current, UiText.CurrentLanguage)) {
          return styles[name];
        }
        continue;
      }
      if (!styles.IsWriteEnabled) styles.UpgradeOpen();
      var record = new TextStyleTableRecord {
        Name = name,
        FileName = "msgothic.ttc",
        BigFontFileName = "",
        Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(
          "MS Gothic", false, false, 128, 49),
        XScale = 1.0,
        TextSize = 0.0,
        ObliquingAngle = 0.0,
        IsVertical = false,
        FlagBits = 0
      };
      // For Korean, the font file and typeface are replaced on the new record.
      if (UiText.CurrentLanguage == Language.Korean) {
        record.FileName = DocumentText.FontFile(UiText.CurrentLanguage);
        record.Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(
          "Malgun Gothic", false, false, 129, 49);
      }
      ObjectId result = styles.Add(record);
      transaction.AddNewlyCreatedDBObject(record, true);
      return result;
    }
  }

  /// <summary>
  /// C# % keeps the sign of the dividend, so negative results are shifted up by one turn; for
  /// example −π/2 gives 3π/2.
  /// </summary>
  private static double NormalizeRadians(double radians) {
    const double tau = 2 * Math.PI;
    double value = radians % tau;
    return value < 0 ? value + tau : value;
  }
}
