// Stand-in for Autodesk Inventor, the host program that loads the add-in. Inventor can't be had
// here and is not rebuilt: this one only reads an add-in's .addin manifest, creates the class it
// names, hands it a site, and raises the three document events the add-in subscribes to, before and
// after, as Inventor does when a person opens, saves and closes documents.
//
// Inventor talks to an add-in through COM, late bound: it knows the add-in's interfaces by name, not
// by the add-in's own types (which are embedded interop types, hidden from other assemblies). So
// this host does the same: each object it hands over is a proxy that answers calls by member name.
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Xml.Linq;

namespace InventorHost;

public sealed class StandInDocument
{
    internal StandInDocument(string path, string displayName, object com)
    {
        Path = path;
        DisplayName = displayName;
        Com = com;
    }

    /// <summary>The full file name; blank for a document never saved.</summary>
    public string Path { get; }

    public string DisplayName { get; }

    // What the add-in holds: the same object each time, as Inventor hands out.
    internal object Com { get; }
}

public sealed class StandInInventor
{
    private readonly List<StandInDocument> _open = [];
    private readonly Dictionary<string, Delegate?> _handlers = [];
    private StandInDocument? _active;
    private Type? _documentType;
    private object? _application;

    /// <summary>Loads the add-in that a .addin manifest names and activates it, as Inventor does at start-up.</summary>
    public object Load(string manifest)
    {
        var addin = XElement.Load(manifest);
        var classId = Guid.Parse((string)addin.Element("ClassId")!);
        var assembly = Assembly.LoadFrom(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(manifest)!, (string)addin.Element("Assembly")!));
        var type = assembly.GetTypes().Single(t => t.IsClass && t.GUID == classId);
        var addIn = Activator.CreateInstance(type)!;

        Type Of(string name) => assembly.GetType("Inventor." + name, true)!;
        _documentType = Of("_Document");
        var events = Proxy(Of("ApplicationEvents"), (member, args) =>
        {
            // add_OnSaveDocument and remove_OnSaveDocument keep the handlers of OnSaveDocument.
            var name = member.Substring(member.IndexOf('_') + 1);
            _handlers.TryGetValue(name, out var handlers);
            _handlers[name] = member.StartsWith("add_") ? Delegate.Combine(handlers, (Delegate)args[0]!) : Delegate.Remove(handlers, (Delegate)args[0]!);
            return null;
        });
        _application = Proxy(Of("Application"), (member, _) => member switch
        {
            "get_ApplicationEvents" => events,
            "get_ActiveDocument" => _active?.Com,
            _ => null,
        });
        var site = Proxy(Of("ApplicationAddInSite"), (member, _) => member == "get_Application" ? _application : null);
        Call(addIn, "Activate", site, true);
        return addIn;
    }

    /// <summary>Unloads an add-in, as Inventor does when it shuts down.</summary>
    public void Unload(object addIn) => Call(addIn, "Deactivate");

    /// <summary>Opens a document; one never saved has a blank path and only a display name.</summary>
    public StandInDocument Open(string path, string? displayName = null)
    {
        StandInDocument? document = null;
        var com = Proxy(_documentType!, (member, _) => member switch
        {
            "get_FullFileName" => document!.Path,
            "get_DisplayName" => document!.DisplayName,
            _ => null,
        });
        document = new StandInDocument(path, displayName ?? System.IO.Path.GetFileName(path), com);
        _open.Add(document);
        return document;
    }

    public void Activate(StandInDocument document)
    {
        Raise("OnActivateDocument", document, "kBefore");
        _active = document;
        Raise("OnActivateDocument", document, "kAfter");
    }

    public void Save(StandInDocument document)
    {
        Raise("OnSaveDocument", document, "kBefore");
        Raise("OnSaveDocument", document, "kAfter");
    }

    /// <summary>Closes a document; the one opened last of those left, if any, comes to the front.</summary>
    public void Close(StandInDocument document)
    {
        Raise("OnCloseDocument", document, "kBefore");
        _open.Remove(document);
        if (_active == document)
            _active = _open.LastOrDefault();
        Raise("OnCloseDocument", document, "kAfter");
    }

    // The handlers' arguments go by the parameter names of the event's delegate. The context is
    // empty, and the handling code is the handler's to set.
    private void Raise(string name, StandInDocument document, string timing)
    {
        if (!_handlers.TryGetValue(name, out var handlers) || handlers is null)
            return;
        var args = handlers.GetType().GetMethod("Invoke")!.GetParameters().Select(p => p.Name switch
        {
            "DocumentObject" => document.Com,
            "FullDocumentName" => document.Path,
            "BeforeOrAfter" => Enum.Parse(p.ParameterType, timing),
            _ => null,
        }).ToArray();
        handlers.DynamicInvoke(args);
    }

    // Through the add-in's ApplicationAddInServer interface, as COM calls it.
    private static void Call(object addIn, string method, params object?[] args)
    {
        try
        {
            addIn.GetType().GetInterface("Inventor.ApplicationAddInServer")!.GetMethod(method)!.Invoke(addIn, args);
        }
        catch (TargetInvocationException e) when (e.InnerException is not null)
        {
            throw e.InnerException;
        }
    }

    private static object Proxy(Type type, Func<string, object?[], object?> call) => new Dispatch(type, call).GetTransparentProxy();

    private sealed class Dispatch(Type type, Func<string, object?[], object?> call) : RealProxy(type)
    {
        public override IMessage Invoke(IMessage message)
        {
            var method = (IMethodCallMessage)message;
            return new ReturnMessage(call(method.MethodName, method.Args), null, 0, method.LogicalCallContext, method);
        }
    }
}
