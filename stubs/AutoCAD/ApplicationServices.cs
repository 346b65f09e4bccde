// Stand-in for AutoCAD's managed API, namespaces Autodesk.AutoCAD.ApplicationServices and .Core
// (AcCoreMgd/AcMgd): only what the plug-in calls. One drawing window: the host (stubs/AcadHost) opens the
// document, fires the command and idle events, and reads and writes the command line through Editor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

[assembly: InternalsVisibleTo("AcadHost")]
[assembly: InternalsVisibleTo("Tests")]

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>Raised by the host whenever it waits for the next command.</summary>
        public static event EventHandler Idle;

        /// <summary>The alert box of a console host: the text goes to the command line.</summary>
        public static void ShowAlertDialog(string message) => Editor.Output.WriteLine(message);

        /// <summary>The stand-in keeps no system variables: every name is unknown, as an undefined one is to the host.</summary>
        public static object GetSystemVariable(string name) => throw new ArgumentException("Unknown system variable " + name);

        // Host's side.
        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>AcMgd's Application: the same application as Core.Application, plus the modal dialogs.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);

        /// <summary>Shows the real Windows Forms dialog, modal, and returns how it was closed.</summary>
        public static DialogResult ShowModalDialog(Form formToShow) => formToShow.ShowDialog();
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    /// <summary>The open drawings; the last one opened is the active one.</summary>
    public class DocumentCollection : IEnumerable
    {
        private readonly List<Document> documents = new List<Document>();

        public Document MdiActiveDocument { get; private set; }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        public IEnumerator GetEnumerator() => documents.ToArray().GetEnumerator();

        // Host's side: a drawing is opened and becomes the active one.
        internal void Open(Document document)
        {
            documents.Add(document);
            MdiActiveDocument = document;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
        }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    /// <summary>A drawing window: its database, its command line and its command events.</summary>
    public class Document
    {
        private readonly Queue<string> sent = new Queue<string>();

        public Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public string Name { get; }
        public Editor Editor { get; }
        /// <summary>The global name of the command running, empty between commands.</summary>
        public string CommandInProgress { get; private set; } = "";

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;

        /// <summary>One command at a time runs here, so the lock only marks the scope.</summary>
        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>Queues text as if typed on the command line; the host runs it after the current command.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            foreach (var line in command.Split('\r', '\n'))
                if (line.Trim().Length > 0) sent.Enqueue(line.Trim());
        }

        // Host's side: the queued command text, and the events of one command's run.
        internal string NextSentCommand() => sent.Count == 0 ? null : sent.Dequeue();

        internal void StartCommand(string globalName)
        {
            CommandInProgress = globalName;
            CommandWillStart?.Invoke(this, new CommandEventArgs(globalName));
        }

        internal void EndCommand(string globalName, bool failed)
        {
            CommandInProgress = "";
            (failed ? CommandFailed : CommandEnded)?.Invoke(this, new CommandEventArgs(globalName));
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock() { }
        public void Dispose() { }
    }

    public static class DocumentExtension
    {
        /// <summary>The COM document behind a drawing window; the stand-in has no COM automation.</summary>
        public static object GetAcadDocument(this Document document) =>
            throw new NotSupportedException("The AutoCAD stand-in has no COM document.");
    }
}
