/*
 * Wraps work on an AutoCAD document in a pair of calls, made by name through late binding, on that
 * document's COM object. BeginScope makes the first call and keeps the object, and Dispose makes
 * the matching second call once. The scope arms only for the active document and when an integer
 * system variable has the right bits. Otherwise, or on error, it returns an empty scope whose
 * Dispose does nothing, so callers can always use it in a using block.
 */
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Reflection;
using UiText;

namespace Licensing;
sealed class AcadDocumentScope : IDisposable {
    object owner;
    internal static AcadDocumentScope BeginScope(Document document) {
        var scope = new AcadDocumentScope();
        try {
            if(document != Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                .MdiActiveDocument)
                return scope;
            var undoControl = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application
                .GetSystemVariable(StringTable.GetString4071()));
            // Requires bit 1 set and bit 8 clear: a value of 1 arms the scope, while 0 or 9 leave
            // it empty.
            if((undoControl & 1) == 0 || (undoControl & 8) != 0)
                return scope;
            var acadDocument = Autodesk.AutoCAD.ApplicationServices.DocumentExtension.GetAcadDocument(document);
            acadDocument.GetType().InvokeMember(StringTable.GetString4072(), BindingFlags.InvokeMethod, null, acadDocument,
                Array.Empty<object>());
            // Owner is set only after the first call succeeds, so a failed start never leads
            // Dispose to make an unmatched second call.
            scope.owner = acadDocument;
        } catch(Exception ex) {
            document.Editor.WriteMessage(StringTable.GetString4073() + ex.Message + StringTable.GetString4074());
        }
        return scope;
    }
    public void Dispose() {
        var target = owner;
        // Clearing the field before the call makes a second Dispose a no-op, even if the call
        // below throws.
        owner = null;
        if(target == null)
            return;
        try {
            target.GetType().InvokeMember(StringTable.GetString4075(), BindingFlags.InvokeMethod, null, target,
                Array.Empty<object>());
        } catch(Exception ex) {
            // The error goes to whichever document is active now, which may be none.
            var active = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                .MdiActiveDocument;
            active?.Editor.WriteMessage(StringTable.GetString4076() + ex.Message);
        }
    }
}
