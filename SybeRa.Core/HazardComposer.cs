/*
 * Resamples per-layer hazard map tiles onto a raster of plan.Width by plan.Height pixels that
 * follows the photo placement. Compose validates the plan and tile sets, then builds a PixelGrid
 * that bilinearly approximates the placement's mapping into web-map pixel coordinates. From that
 * grid it precomputes, once for all layers, which 256-pixel tile and byte offset each output pixel
 * reads. Each layer then copies RGBA through Sample and scales alpha by the transparency. For
 * landslide layers it also records which prefecture masks touch each pixel, and it drops pixels
 * touched by mask key 26.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;

namespace SybeRa.Core;

public static class HazardComposer
{
    /// <summary>
    /// Alpha below this counts as no data, so Sample leaves such pixels fully transparent in the
    /// output.
    /// </summary>
    public const byte MinimumDataAlpha = 32;
    public static bool IsDataAlpha(byte alpha) => alpha >= MinimumDataAlpha;

    public static IReadOnlyList<HazardLayerImage> Compose(
        HazardPlan plan,
        IEnumerable<HazardLayerTiles> tiles,
        int transparencyPercent,
        CancellationToken token = default) =>
        Compose(plan, tiles, transparencyPercent, token, null);

    /// <summary>
    /// rowCompleted is invoked after every output row of every layer with that layer and row, so a
    /// caller gets Height calls per layer.
    /// </summary>
    internal static IReadOnlyList<HazardLayerImage> Compose(
        HazardPlan plan,
        IEnumerable<HazardLayerTiles> tiles,
        int transparencyPercent,
        CancellationToken token,
        Action<HazardLayer, int>? rowCompleted)
    {
        token.ThrowIfCancellationRequested();
        HazardCatalog.RequireUsable(plan.Layers);
        plan.Range.Validate(17);
        HazardTilePlanner.CheckSize(plan.Width, plan.Height);
        if(transparencyPercent is < 0 or > 90) throw new ArgumentException(UiText.Get("HazardComposer.Text001", Language.Japanese), nameof(transparencyPercent));
        var sets = tiles.ToArray();
        // Requires exactly one tile set per plan layer and no repeated layers. Every tile key must
        // also pass plan.Range.Contains with 0 as the third argument.
        if(sets.Length != plan.Layers.Count || sets.Select(set => set.Layer).Distinct().Count() != sets.Length
            || sets.Any(set => !plan.Layers.Contains(set.Layer) || set.Tiles.Keys.Any(key => !plan.Range.Contains(key.x,key.y,0))))
            throw new ArgumentException(UiText.Get("HazardComposer.Text002", Language.Japanese), nameof(tiles));
        var grid = PixelGrid.Create(plan.Placement,plan.Range.Z,token);
        var samples = new TileSample[plan.Width*plan.Height];
        for(var row = 0;row<plan.Height;row++)
        {
            token.ThrowIfCancellationRequested();
            for(var column=0;column<plan.Width;column++)
            {
                // Samples at pixel centres, and v is flipped so that row 0 maps near v = 1. For
                // example, with Width 100, column 0 gives u = 0.005.
                var (px,py)=grid.At((column+.5)/plan.Width,1-((row+.5)/plan.Height));
                var x=(int)Math.Floor(px); var y=(int)Math.Floor(py);
                // The tile key is the pixel coordinate divided by 256, and the index is the byte
                // offset inside a 256x256 RGBA tile. For example, x = 300 and y = 10 give tile
                // (1,0) and offset (10*256+44)*4 = 10416.
                samples[row*plan.Width+column]=new TileSample(x/256,y/256,(y%256*256+x%256)*4);
            }
        }
        var layers = new List<HazardLayerImage>();
        foreach(var layer in plan.Layers)
        {
            token.ThrowIfCancellationRequested();
            var set = sets.Single(item => item.Layer == layer);
            var rgba = new byte[plan.Width*plan.Height*4];
            var prefectures = new HashSet<int>();
            var kyotoRemoved = false;
            for(var row=0;row<plan.Height;row++)
            {
                token.ThrowIfCancellationRequested();
                for(var column=0;column<plan.Width;column++)
                {
                    var sample=samples[row*plan.Width+column];
                    var key=(sample.X,sample.Y);
                    var inner=sample.Index;
                    // When Sample returns false the pixel keeps the array's initial zeros, which
                    // makes it fully transparent.
                    if(Sample(set,key,inner,prefectures,ref kyotoRemoved,out var tile)) {
                        var at=(row*plan.Width+column)*4; rgba[at]=tile.Rgba[inner]; rgba[at+1]=tile.Rgba[inner+1]; rgba[at+2]=tile.Rgba[inner+2];
                        // Alpha is scaled by the remaining opacity: alpha 200 at 30 percent
                        // transparency gives round(200*70/100) = 140.
                        rgba[at+3]=(byte)Math.Round(tile.Rgba[inner+3]*(100-transparencyPercent)/100.0);
                    }
                }
                rowCompleted?.Invoke(layer,row);
            }
            token.ThrowIfCancellationRequested();
            // Prefecture keys are sorted ascending before being exposed as a read-only list.
            layers.Add(new HazardLayerImage(layer,new HazardRaster(plan.Width,plan.Height,rgba),Array.AsReadOnly(prefectures.OrderBy(value=>value).ToArray()),kyotoRemoved));
        }
        token.ThrowIfCancellationRequested(); return layers.AsReadOnly();
    }

    /// <summary>
    /// On landslide layers every touching prefecture mask is recorded, even where the layer has no
    /// tile. When mask 26 touches, the pixel is rejected, and kyotoRemoved is set if the tile's
    /// alpha there is nonzero. Otherwise the result is true only for alpha of at least
    /// MinimumDataAlpha.
    /// </summary>
    internal static bool Sample(HazardLayerTiles set, (int X,int Y) key, int index, HashSet<int> prefectures, ref bool kyotoRemoved, [NotNullWhen(true)] out HazardRaster? tile)
    {
        var shadowsKyoto=false;
        if(set.Layer.IsLandslide) foreach(var kvp in set.PrefTiles)
        {
            if(!TouchesMask(kvp.Value,key,index)) continue;
            prefectures.Add(kvp.Key); if(kvp.Key==26) shadowsKyoto=true;
        }
        if(!set.Tiles.TryGetValue(key,out tile)) return false;
        if(shadowsKyoto)
        {
            if(tile.Rgba[index+3]>0) kyotoRemoved=true;
            return false;
        }
        return IsDataAlpha(tile.Rgba[index+3]);
    }

    /// <summary>
    /// Tests the pixel and its eight neighbours for nonzero mask alpha, so a mask counts as
    /// touching one pixel beyond its edge. Neighbours past a tile edge are read from the adjacent
    /// tile key using wrapped coordinates.
    /// </summary>
    private static bool TouchesMask(IReadOnlyDictionary<(int X,int Y),HazardRaster> masks, (int X,int Y) key, int index)
    {
        if(masks.Count==0) return false;
        masks.TryGetValue(key,out var center);
        var column=(index/4)%256; var row=(index/4)/256;
        // Without a centre tile, only pixels on the tile border can reach a neighbouring tile, so
        // interior pixels return early.
        if(center is null && column is > 0 and < 255 && row is > 0 and < 255) return false;
        for(var dy=-1;dy<=1;dy++) for(var dx=-1;dx<=1;dx++)
        {
            var x=column+dx; var y=row+dy; HazardRaster? raster=center;
            if(x is < 0 or >= 256 || y is < 0 or >= 256) {
                masks.TryGetValue((key.X+(x<0?-1:x>=256?1:0),key.Y+(y<0?-1:y>=256?1:0)),out raster);
                x=(x+256)%256; y=(y+256)%256;
            }
            if(raster is not null && raster.Rgba[(y*256+x)*4+3]>0) return true;
        }
        return false;
    }

    /// <summary>
    /// Stores exact projected points on a (steps+1) by (steps+1) lattice over the unit square.
    /// Lookups are interpolated between them, so the projection is not evaluated for every output
    /// pixel.
    /// </summary>
    internal sealed class PixelGrid
    {
        private readonly (double X,double Y)[,] _points; private readonly int _steps;
        private PixelGrid((double X,double Y)[,] points,int steps) { _points=points; _steps=steps; }
        public (double X,double Y) At(double u,double v)
        {
            // The clamp makes u or v of exactly 1 use the last cell with fraction 1, instead of
            // indexing past the lattice.
            var x=Math.Min(_steps-1,(int)(u*_steps)); var y=Math.Min(_steps-1,(int)(v*_steps));
            var fx=u*_steps-x; var fy=v*_steps-y;
            var a=_points[x,y]; var b=_points[x+1,y]; var c=_points[x,y+1]; var d=_points[x+1,y+1];
            return ((a.X*(1-fx)+b.X*fx)*(1-fy)+(c.X*(1-fx)+d.X*fx)*fy,(a.Y*(1-fx)+b.Y*fx)*(1-fy)+(c.Y*(1-fx)+d.Y*fx)*fy);
        }

        public static PixelGrid Create(HazardPhotoPlacement placement, int z, CancellationToken token = default)
        {
            // Doubles the lattice from 4 up to 512 steps until every cell interpolates within
            // 0.025 of the exact projection. Each cell is checked on a 5x5 set of points that
            // includes its corners and edges; if 512 steps still fail, the method throws.
            for(var steps=4;steps<=512;steps*=2)
            {
                var points=new(double X,double Y)[steps+1,steps+1];
                for(var y=0;y<=steps;y++) { token.ThrowIfCancellationRequested(); for(var x=0;x<=steps;x++) points[x,y]=Point(x/(double)steps,y/(double)steps); }
                var grid=new PixelGrid(points,steps); var ok=true;
                for(var y=0;y<steps && ok;y++) { token.ThrowIfCancellationRequested(); for(var x=0;x<steps && ok;x++) for(var vy=0;vy<=4 && ok;vy++) for(var vx=0;vx<=4;vx++) {
                    var u=(x+vx/4.0)/steps; var v=(y+vy/4.0)/steps; var actual=Point(u,v); var expected=grid.At(u,v);
                    if(Math.Sqrt(Math.Pow(actual.X-expected.X,2)+Math.Pow(actual.Y-expected.Y,2))>.025) {ok=false;break;}
                } }
                if(ok) return grid;
            }
            throw new ArgumentException(UiText.Get("HazardComposer.Text003", Language.Japanese));

            (double X,double Y) Point(double u,double v) => HazardTilePlanner.WebPixel(placement.ToLatLng(u,v),z);
        }
    }

    /// <summary>
    /// The precomputed tile key and byte offset for one output pixel, reused by every layer.
    /// </summary>
    private readonly record struct TileSample(int X,int Y,int Index);
}
