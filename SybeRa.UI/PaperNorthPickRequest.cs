using SybeRa.Core;

namespace SybeRa;

/// <summary>台帳ダイアログの行と図形選択の指示を結び、後処理の不備を残さない。</summary>
public sealed record PaperNorthPickRequest(int RowIndex, IReadOnlyList<PaperNorthPositionInput> Inputs);
