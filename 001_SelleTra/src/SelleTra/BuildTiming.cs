/*
 * Times a span from construction to disposal, then writes the label and elapsed seconds to the
 * active document's editor.
 */
using System;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace SelleTra;

public sealed class BuildTiming : IDisposable
{
	private readonly string label;
	private readonly Stopwatch watch = Stopwatch.StartNew();

	public BuildTiming(string name) => label = name;

	public void Dispose()
	{
		watch.Stop();
		Document? document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
		// With no active document, nothing is printed.
		if (document != null)
			document.Editor.WriteMessage("\nWELROZO: {0} {1:0.00}s", label, watch.Elapsed.TotalSeconds);
	}
}
