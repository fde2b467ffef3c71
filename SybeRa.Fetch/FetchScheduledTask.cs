using System.Globalization;
using System.Xml.Linq;
using SybeRa.Core;
namespace SybeRa.Fetch;

public static class FetchScheduledTask
{
    public const string TaskName = "SybeRa Fetch Cleanup";

    /// <summary>
    /// Only the exact value "1" turns registration off. Any other value, or none, leaves it on.
    /// </summary>
    public static bool ShouldRegister(bool hasExports, string? disabled) =>
        hasExports && disabled != "1";

    public static string Xml(string exe, string sid, DateTimeOffset now)
    {
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        // Task Scheduler reads a StartBoundary without an offset as local time, so the UTC clock
        // is converted first. For example, 01:00 UTC at UTC+9 becomes 10:00.
        var startBoundary = now.ToLocalTime().ToString("yyyy-MM-dd'T'HH:mm:ss",
            CultureInfo.InvariantCulture);
        // Declared UTF-16 to match the bytes Register writes, which carry a UTF-16 little-endian
        // preamble.
        return new XDocument(new XDeclaration("1.0", "UTF-16", null),
            new XElement(ns + "Task", new XAttribute("version", "1.2"),
            E("Triggers",
                E("CalendarTrigger", E("StartBoundary", startBoundary),
                    E("Enabled", "true"), E("ScheduleByDay", E("DaysInterval", "1"))),
                E("LogonTrigger", E("Enabled", "true"), E("UserId", sid))),
            E("Principals", new XElement(ns + "Principal", new XAttribute("id", "Author"),
                E("UserId", sid), E("LogonType", "InteractiveToken"), E("RunLevel", "LeastPrivilege"))),
            E("Settings", E("MultipleInstancesPolicy", "IgnoreNew"),
                E("DisallowStartIfOnBatteries", "false"), E("StopIfGoingOnBatteries", "false"),
                E("StartWhenAvailable", "true"), E("Enabled", "true"), E("Hidden", "true")),
            new XElement(ns + "Actions", new XAttribute("Context", "Author"),
                E("Exec", E("Command", exe), E("Arguments", "cleanup --quiet")))))
        .ToString();
        XElement E(string name, params object[] content) => new(ns + name, content);
    }

    public static bool Register(FetchRuntime runtime, bool hasExports)
    {
        if (!ShouldRegister(hasExports, runtime.EnvironmentValue("SYBERA_FETCH_NO_TASK")))
            return false;
        var exe = Path.Combine(runtime.ToolDirectory, "SybeRa.FetchWindow.exe");
        if (!File.Exists(exe)) return false;   // 開発: Fetch.exe だけでは自動化しない
        // Checked for links before the path goes into a task that runs it daily and at every
        // logon.
        FetchDisk.NoLinks(exe, runtime.ToolDirectory);
        var user = runtime.UserSid();
        // A random file name keeps registrations that run at the same time from overwriting each
        // other's XML.
        var taskFile = Path.Combine(runtime.IndexDirectory, ".task-" + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            FetchDisk.Write(taskFile, [.. System.Text.Encoding.Unicode.GetPreamble(),
                .. System.Text.Encoding.Unicode.GetBytes(Xml(exe, user, runtime.Clock()))],
                runtime.IndexDirectory);
            var info = new System.Diagnostics.ProcessStartInfo(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe"))
            { UseShellExecute = false, CreateNoWindow = true,
              RedirectStandardOutput = true, RedirectStandardError = true };
            // The user's identity is part of the task name, so each user gets a separate task. /F
            // replaces an existing task of that name.
            foreach (var arg in (string[])["/Create", "/TN", TaskName + "-" + user, "/XML", taskFile, "/F"])
                info.ArgumentList.Add(arg);
            // Any nonzero schtasks exit counts as not registered. The XML file is deleted either
            // way.
            return runtime.RunProcess(info) == 0;
        }
        finally { if (File.Exists(taskFile)) File.Delete(taskFile); }
    }
}
