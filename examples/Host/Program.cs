/*
 * The host example: does AutoCAD's part for the plug-in, on the AutoCAD stand-in. Loads
 * Elvabex.Plugin.dll, calls PluginApp.Initialize, then reads standard input: a line naming a
 * command runs its [CommandMethod], and the lines after it answer that command's prompts. At the
 * end it lists what the drawing holds.
 */
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Elvabex.Plugin.dll"));
var doc = Application.DocumentManager.Add("acad.dwt");

var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
Type[] types;
try { types = plugin.GetTypes(); }
catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray()!; }   // windows need WPF
foreach (var type in types)
{
    foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
        foreach (var c in m.GetCustomAttributes<CommandMethodAttribute>()) commands[c.GlobalName] = m;
    if (typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract)
        ((IExtensionApplication)Activator.CreateInstance(type)!).Initialize();
}
Console.WriteLine($"host: {commands.Count} commands of {plugin.GetName().Name} loaded; ribbon tabs: " +
    string.Join(", ", Autodesk.Windows.ComponentManager.Ribbon.Tabs.Select(t => $"{t.Id} ({t.Panels.Count} panels)")));

string? line;
while ((line = Console.ReadLine()) != null) Editor.Answers.Enqueue(line);
while (Editor.Answers.Count > 0)
{
    var name = Editor.Answers.Dequeue().Trim().TrimStart('_');
    if (name.Length == 0) continue;
    if (!commands.TryGetValue(name, out var method)) { Console.WriteLine($"host: unknown command {name}"); continue; }
    Console.WriteLine($"Command: {name}");
    try { method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType!), null); }
    catch (TargetInvocationException e)
    {
        // The innermost exception, and the first frame of the plug-in's own code on the way to it.
        var chain = new List<System.Exception>();
        for (var x = e.InnerException; x != null; x = x.InnerException) chain.Insert(0, x);
        var at = chain.SelectMany(x => new System.Diagnostics.StackTrace(x).GetFrames()).Select(f => f.GetMethod())
            .FirstOrDefault(m => m?.DeclaringType?.Assembly == plugin) ?? method;
        Console.WriteLine($"host: {name} stopped in {at.DeclaringType!.Name}.{at.Name}: {chain[0].GetType().Name}: {chain[0].Message}");
    }
}

using (var tr = doc.Database.TransactionManager.StartTransaction())
{
    var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
    var drawn = space.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead))
        .GroupBy(e => (e.GetType().Name, e.Layer)).OrderBy(g => g.Key.Layer);
    foreach (var g in drawn) Console.WriteLine($"host: drawn {g.Count()} {g.Key.Name} on {g.Key.Layer}");
}
