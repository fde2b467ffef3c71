// Stand-in for the SybeRa server: the in-memory account store (devices, tokens, billing, usage).
using System.Globalization;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace SybeRaServer;

/// <summary>
/// 端末と課金の記録。どの端末も未払い(取得できない)で始まる。
/// 払い済みにできるのは試験が自分で呼ぶ <see cref="MarkPaid"/> だけで、起動の指定や設定、エンドポイントからはできない。
/// </summary>
public sealed class AccountStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Device> _byToken = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Email, string MachineHash), Device> _devices = new();

    internal sealed class Device(string id, string email, string machineHash, string name)
    {
        public string Id { get; } = id;
        public string Email { get; } = email;
        public string MachineHash { get; } = machineHash;
        public string Name { get; set; } = name;
        public string? Token { get; set; }
        public bool Paid { get; set; }
        public int UsageLimit { get; set; }
        public int Used { get; set; }
        public string Month { get; set; } = CurrentMonth();
    }

    /// <summary>試験だけが呼ぶ。端末を払い済みにし、屋根の高さと書き出しの機能を与える。</summary>
    public void MarkPaid(string deviceToken, int usageLimit = 100)
    {
        lock (_gate)
        {
            var device = _byToken.GetValueOrDefault(deviceToken)
                ?? throw new KeyNotFoundException("No device has this token.");
            device.Paid = true;
            device.UsageLimit = usageLimit;
        }
    }

    /// <summary>
    /// 形の正しいメールアドレスと空でないパスワードなら端末を登録し、新しいトークンを渡す(前のトークンは無効)。
    /// </summary>
    internal (string Token, JsonObject Status)? Register(string email, string password, string machineHash, string deviceName)
    {
        if (password.Length == 0 || !MailAddress.TryCreate(email, out var address) || address.Address != email
            || !address.Host.Contains('.'))
            return null;
        lock (_gate)
        {
            var key = (email.ToLowerInvariant(), machineHash);
            if (!_devices.TryGetValue(key, out var device))
                _devices[key] = device = new Device("dev_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
                    email, machineHash, deviceName);
            if (device.Token is not null)
                _byToken.Remove(device.Token);
            device.Name = deviceName.Trim().Length > 0 ? deviceName.Trim() : device.Name;
            device.Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            _byToken[device.Token] = device;
            return (device.Token, Status(device));
        }
    }

    internal Device? Find(string token)
    {
        lock (_gate)
            return _byToken.GetValueOrDefault(token);
    }

    /// <summary>払い済みの取得を 1 回数える。上限に達していれば数えずに false。</summary>
    internal bool TryCount(Device device, out int used, out int limit)
    {
        lock (_gate)
        {
            Roll(device);
            (used, limit) = (device.Used, device.UsageLimit);
            if (device.Used >= device.UsageLimit)
                return false;
            used = ++device.Used;
            return true;
        }
    }

    /// <summary>DeviceStatus.Parse が読む形の状態。</summary>
    internal JsonObject Status(Device device)
    {
        lock (_gate)
        {
            Roll(device);
            return new JsonObject
            {
                ["deviceId"] = device.Id,
                ["deviceName"] = device.Name,
                ["userEmail"] = device.Email,
                ["companyName"] = device.Email[(device.Email.IndexOf('@') + 1)..],
                ["companyStatus"] = device.Paid ? "active" : "unassigned",
                ["canFetch"] = device.Paid,
                ["denyCode"] = device.Paid ? null : "plan-unassigned",
                ["denyMessage"] = device.Paid ? null : Refusal.PlanUnassigned,
                ["usageMonth"] = device.Month,
                ["usageUsed"] = device.Used,
                ["usageLimit"] = device.UsageLimit,
                ["plan"] = device.Paid ? new JsonObject { ["id"] = "pro", ["name"] = "プロ" } : null,
                ["planLimitsActive"] = device.Paid ? true : null,
                ["features"] = new JsonObject { ["roofHeights"] = device.Paid, ["fetchExport"] = device.Paid },
                ["pluginUpdateAvailable"] = false,
                ["pluginUpdateRequired"] = false,
            };
        }
    }

    /// <summary>月が替われば使った回数を 0 に戻す。</summary>
    private static void Roll(Device device)
    {
        var month = CurrentMonth();
        if (device.Month != month)
            (device.Month, device.Used) = (month, 0);
    }

    private static string CurrentMonth() =>
        DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM", CultureInfo.InvariantCulture);
}
