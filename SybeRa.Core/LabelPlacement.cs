namespace SybeRa.Core;

/// <summary>
/// 文字の置き場を決めた結果
/// </summary>
public readonly record struct LabelPlacement(
    double AnchorX, double AnchorY, LabelBox Box, bool Moved, bool Shortened = false, bool Hidden = false);
