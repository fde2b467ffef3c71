namespace SybeRa.Core;

/// <summary>
/// <c>POST /device/register</c> の応答。端末のトークンと端末の状態を持ちます。
/// </summary>
public sealed record DeviceRegistration(string DeviceToken, DeviceStatus Device);
