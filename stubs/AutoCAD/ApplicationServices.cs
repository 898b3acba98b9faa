// A plain stand-in of the CAD host's application services for this project (not the real thing):
// the open documents live in memory and system variables are a plain table. Only two events fire:
// SystemVariableChanged from SetSystemVariable and DocumentCreated from DocumentManager.Add.
// ShowModalWindow shows nothing (WPF does not run here) and returns false, as a dialog closed
// without an answer.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

#pragma warning disable CS0067 // events the host never raises here

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new();

        public static Version Version { get; } = new(1, 0);

        // Made on each read, and PreTranslateMessage holds no handlers: no WPF type is loaded with
        // this class, so it runs where WPF does not.
        public static Autodesk.AutoCAD.Windows.Window MainWindow => new();

        /// <summary>The system variables, by name; a name not in the table reads as null.</summary>
        public static readonly Dictionary<string, object> SystemVariables = new(StringComparer.OrdinalIgnoreCase)
        {
            ["TILEMODE"] = (short)1,
            ["CVPORT"] = (short)2,
            ["COLORTHEME"] = (short)1,
            ["CMDNAMES"] = "",
        };

        public static object GetSystemVariable(string name) => SystemVariables.TryGetValue(name, out var v) ? v : null;

        public static void SetSystemVariable(string name, object value)
        {
            SystemVariables[name] = value;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }

        public static bool? ShowModalWindow(System.Windows.Window window) => false;

        public static event EventHandler Idle;
        public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged;
        public static event EventHandler<PreTranslateMessageEventArgs> PreTranslateMessage { add { } remove { } }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The same application as Core.Application, under its other name.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static Version Version => Core.Application.Version;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static bool? ShowModalWindow(System.Windows.Window window) => Core.Application.ShowModalWindow(window);

        public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged
        {
            add => Core.Application.SystemVariableChanged += value;
            remove => Core.Application.SystemVariableChanged -= value;
        }
    }

    /// <summary>The open documents. Add makes a new one on an empty database and makes it active.</summary>
    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> documents = new();

        private Document active;

        /// <summary>As in AutoCAD, the active document's drawing becomes the working database.</summary>
        public Document MdiActiveDocument
        {
            get => active;
            set { active = value; HostApplicationServices.WorkingDatabase = value?.Database; }
        }

        public Document Add(string templateFileName)
        {
            var doc = new Document(new Database(true, true), $"Drawing{documents.Count + 1}.dwg");
            documents.Add(doc);
            MdiActiveDocument = doc;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            return doc;
        }

        public IEnumerator GetEnumerator() => documents.GetEnumerator();

        public event EventHandler<DocumentCollectionEventArgs> DocumentCreated;
        public event EventHandler<DocumentCollectionEventArgs> DocumentToBeDestroyed;
        public event EventHandler<DocumentLockModeChangedEventArgs> DocumentLockModeChanged;
    }

    public sealed class Document
    {
        internal Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }
        public bool IsNamedDrawing => false;

        /// <summary>What SendStringToExecute was given, in order, for the host to run or read.</summary>
        public readonly Queue<string> Sent = new();

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => Sent.Enqueue(command);

        public DocumentLock LockDocument() => new();

        public DocumentLock LockDocument(DocumentLockMode lockMode, string globalCommandName, string localCommandName, bool promptIfFails) => new();

        public event EventHandler<LispWillStartEventArgs> LispWillStart;
        public event EventHandler LispEnded;
        public event EventHandler LispCancelled;
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public enum DocumentLockMode { Write }

    public sealed class DocumentCollectionEventArgs(Document document) : EventArgs
    {
        public Document Document { get; } = document;
    }

    public sealed class DocumentLockModeChangedEventArgs : EventArgs
    {
        public Document Document { get; }
        public string GlobalCommandName { get; }
        public void Veto() { }
    }

    public sealed class LispWillStartEventArgs : EventArgs
    {
        public string FirstLine { get; }
    }

    public sealed class SystemVariableChangedEventArgs(string name) : EventArgs
    {
        public string Name { get; } = name;
    }

    public sealed class PreTranslateMessageEventArgs : EventArgs
    {
        public System.Windows.Interop.MSG Message { get; }
        public bool Handled { get; set; }
    }
}
