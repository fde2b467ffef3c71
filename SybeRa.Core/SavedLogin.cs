namespace SybeRa.Core;

/// <summary>
/// 保存済みのログイン情報。
/// トークンは接続先のサーバーと登録済みの PC の両方で意味を持つため、対にして扱う(ADR-0022)
/// </summary>
public sealed record SavedLogin(string Token, string Email, Uri ServerUrl);
