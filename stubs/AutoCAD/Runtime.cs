// Stand-in for AutoCAD: Autodesk.AutoCAD.Runtime, only what the plug-in calls. Not Autodesk's code.
namespace Autodesk.AutoCAD.Runtime;

/// <summary>What AutoCAD calls on a loaded plug-in assembly's application class.</summary>
public interface IExtensionApplication
{
    void Initialize();

    void Terminate();
}

[Flags]
public enum CommandFlags
{
    Modal = 0,
}

/// <summary>Marks a method as a command; the host registers it under <see cref="GlobalName" /> when it loads the assembly.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags)
    {
        GlobalName = globalName;
    }

    public string GlobalName { get; }
}

/// <summary>AutoCAD's own exception type (the plug-in code names it beside System.Exception).</summary>
public class Exception : System.Exception
{
    internal Exception(string message)
        : base(message)
    {
    }
}
