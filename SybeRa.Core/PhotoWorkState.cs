/*
 * Groups heading, optional crop frame, and roof and ground image points into one immutable work
 * state.
 */
using System.Collections.Generic;

namespace SybeRa.Core
{
    // 写真に対する作業の状態（向き・切り取り枠・屋根の点・地面の点）を 1 つにまとめた箱。
    public sealed record PhotoWorkState(
        double HeadingDeg,
        CropFrame? Frame,
        IReadOnlyList<ImagePoint> RoofPoints,
        IReadOnlyList<ImagePoint> GroundPoints)
    {
        /// <summary>
        /// Starting state with heading 0, no frame and empty point lists, reused as one instance.
        /// </summary>
        public static PhotoWorkState Empty { get; } = new(
            HeadingDeg: 0,
            Frame: null,
            RoofPoints: System.Array.Empty<ImagePoint>(),
            GroundPoints: System.Array.Empty<ImagePoint>());

        public override string ToString() =>
            $"作業の状態(屋根の点 {RoofPoints.Count}・地面の点 {GroundPoints.Count})";
    }
}
