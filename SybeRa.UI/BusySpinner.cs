using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace SybeRa;

// The busy indicator, drawn rather than loaded: a track ring and an arc that turns
// around the centre while the control is visible.
/// <summary>An indeterminate spinner: one arc turning over a track.</summary>
public sealed class BusySpinner : Canvas
{
  private const double Size = 40, Thickness = 4;

  /// <summary>
  /// Centred on the box, so the arc turns about the centre of the ring.
  /// </summary>
  private readonly RotateTransform _rotation = new() { CenterX = Size / 2, CenterY = Size / 2 };

  public BusySpinner()
  {
    Width = Size;
    Height = Size;

    // The spinner never takes input from what it sits over.
    IsHitTestVisible = false;

    Ellipse track = new() { Width = Size, Height = Size, StrokeThickness = Thickness }; // Track, in the line colour.
    track.SetResourceReference(Shape.StrokeProperty, "LineBrush");
    Children.Add(track);

        // Inset by half the stroke so the ring stays inside the box: 40/2 - 4/2 = 18.
        const double radiusX = Size / 2 - Thickness / 2;
    // A quarter circle running clockwise from the top (20, 2) to the right (38, 20).
    PathFigure figure = new()
    {
      StartPoint = new(Size / 2, Thickness / 2),
      IsClosed = false,
      Segments = { new ArcSegment(new(Size - Thickness / 2, Size / 2),
                                  new(radiusX, radiusX),
                                  0,
                                  false,
                                  SweepDirection.Clockwise,
                                  true) }
    };

    PathGeometry geometry = new();
    geometry.Figures.Add(figure);

    Path arc = new() {
        Data=geometry,
        StrokeThickness= Thickness,
        StrokeStartLineCap=PenLineCap.Round,
        StrokeEndLineCap=PenLineCap.Round,
        RenderTransform=_rotation,
    };
    arc.SetResourceReference(Shape.StrokeProperty, "PasteBrush");


    Children.Add(arc);

    // Animates only while visible; passing null on hide removes the animation.
    IsVisibleChanged += (_, _) => Spin(IsVisible);
  }

  private void Spin(bool on) => _rotation.BeginAnimation(
    RotateTransform.AngleProperty,
    on ? new DoubleAnimation(0, 360, new(TimeSpan.FromSeconds(0.9))) { RepeatBehavior = RepeatBehavior.Forever }
       : null);
}
