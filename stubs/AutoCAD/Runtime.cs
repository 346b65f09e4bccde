// Stand-in for AutoCAD's managed API, namespace Autodesk.AutoCAD.Runtime (AcCoreMgd/AcDbMgd):
// only what the plug-in calls.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        UsePickSet = 2
    }

    /// <summary>Marks a method as a command the host runs when the user types its global name.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    /// <summary>Outcome codes of host operations; callers also compare the number itself.</summary>
    public enum ErrorStatus
    {
        DuplicateRecordName,
        FileNotFound,
        InvalidExtents,
        InvalidIndex,
        InvalidInput,
        KeyNotFound,
        NotApplicable,
        NotInDatabase,
        NullObjectId,
        UserBreak,
        WasErased
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : this(errorStatus, errorStatus.ToString()) { }
        public Exception(ErrorStatus errorStatus, string message) : base(message) { ErrorStatus = errorStatus; }
        public ErrorStatus ErrorStatus { get; }
    }

    /// <summary>Progress of a long operation, which the host's status bar would show; nothing shows it here.</summary>
    public sealed class ProgressMeter : IDisposable
    {
        public void Start(string displayString) { }
        public void SetLimit(int max) { }
        public void MeterProgress() { }
        public void Stop() { }
        public void Dispose() { }
    }

    /// <summary>Base of host objects that own resources; Dispose runs once.</summary>
    public abstract class DisposableWrapper : IDisposable
    {
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (IsDisposed) return;
            Dispose(true);
            IsDisposed = true;
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    /// <summary>A host object that can be copied.</summary>
    public abstract class RXObject : DisposableWrapper, ICloneable
    {
        public virtual object Clone() => MemberwiseClone();
    }

    /// <summary>The run-time class of a host object, with its name in drawing files.</summary>
    public sealed class RXClass
    {
        public RXClass(string name, string dxfName) { Name = name; DxfName = dxfName; }
        public string Name { get; }
        public string DxfName { get; }
    }
}
