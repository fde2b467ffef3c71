// Stand-in for AutoCAD (the host program), not Autodesk's code. It does AutoCAD's part and no more: opens the drawing
// that the command line names (so it counts as saved), loads SybeRa.Loader.dll from the bundle, calls every
// IExtensionApplication.Initialize in it, registers the [CommandMethod] commands of every assembly that loads (the
// body too) beside those added with Utils.AddCommand, raises Idle, then runs command names read line by line from
// standard input; prompts read their answers from the same input, and what the Editor writes goes to standard output.
//
//   AutoCAD.Host <bundle loader folder (holds SybeRa.Loader.dll)> <drawing path>
using System.Collections.Concurrent;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: AutoCAD.Host <bundle loader folder> <drawing path>");
    return 2;
}

string loaderPath = Path.Combine(Path.GetFullPath(args[0]), "SybeRa.Loader.dll");
if (!File.Exists(loaderPath))
{
    Console.Error.WriteLine("no SybeRa.Loader.dll in " + Path.GetFullPath(args[0]));
    return 2;
}

var editor = new Editor(Console.In, Console.Out);
// The drawing is named by its path, so it counts as saved (DWGTITLED 1).
AcApp.DocumentManager.MdiActiveDocument = new Document(Path.GetFullPath(args[1]), editor);

// Commands are registered between commands, not inside the load event, as the loader may still be wiring up the
// assembly that just loaded.
var loaded = new ConcurrentQueue<Assembly>();
AppDomain.CurrentDomain.AssemblyLoad += (_, e) => loaded.Enqueue(e.LoadedAssembly);
var instances = new Dictionary<Type, object>();

var applications = new List<IExtensionApplication>();
foreach (Type type in Assembly.LoadFrom(loaderPath).GetExportedTypes())
{
    if (type.IsAbstract || !typeof(IExtensionApplication).IsAssignableFrom(type))
        continue;
    var application = (IExtensionApplication)Activator.CreateInstance(type)!;
    Guard(application.Initialize);
    applications.Add(application);
}

while (true)
{
    RegisterLoadedCommands();
    AcApp.RaiseIdle();
    string? line = editor.Input.ReadLine();
    if (line is null)
        break;
    // "_" asks for the global name and "." for the built-in one; both name the same command here.
    string name = line.Trim().TrimStart('_', '.');
    if (name.Length == 0)
        continue;
    editor.WriteMessage("\nCommand: " + name);
    if (Utils.Commands.TryGetValue(name, out CommandCallback? command))
    {
        editor.CommandActive = true;
        Guard(() => command());
        editor.CommandActive = false;
    }
    else
        editor.WriteMessage($"\nUnknown command \"{name.ToUpperInvariant()}\".  Press F1 for help.");
}

editor.WriteMessage("\n");
foreach (IExtensionApplication application in applications)
    Guard(application.Terminate);
return 0;

void RegisterLoadedCommands()
{
    string standIn = typeof(CommandMethodAttribute).Assembly.GetName().Name!;
    while (loaded.TryDequeue(out Assembly? assembly))
    {
        if (!assembly.GetReferencedAssemblies().Any(r => r.Name == standIn))
            continue;
        Type?[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            types = e.Types; // types that need what this machine lacks (WPF) are left out
        }

        foreach (Type? type in types)
        {
            try
            {
                foreach (MethodInfo method in type?.GetMethods(BindingFlags.Public | BindingFlags.Static |
                                                               BindingFlags.Instance | BindingFlags.DeclaredOnly) ?? [])
                foreach (CommandMethodAttribute attribute in method.GetCustomAttributes<CommandMethodAttribute>())
                    // The first registration of a name stays, as AutoCAD refuses a duplicate command.
                    Utils.Commands.TryAdd(attribute.GlobalName, () => method.Invoke(
                        method.IsStatic ? null : Instance(method.DeclaringType!), null));
            }
            catch (System.Exception e) when (e is TypeLoadException or FileNotFoundException or FileLoadException)
            {
            }
        }
    }
}

// AutoCAD makes one instance per command class (per document; this host has one document).
object Instance(Type type)
{
    if (!instances.TryGetValue(type, out object? instance))
        instances[type] = instance = Activator.CreateInstance(type)!;
    return instance;
}

// An exception that leaves a command or the plug-in's start is reported, and the host goes on, as AutoCAD does.
void Guard(Action action)
{
    try
    {
        action();
    }
    catch (System.Exception e)
    {
        System.Exception shown = e is TargetInvocationException { InnerException: { } inner } ? inner : e;
        Console.Error.WriteLine($"\n{shown.GetType().FullName}: {shown.Message}");
    }
}
