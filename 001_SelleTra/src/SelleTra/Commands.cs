/*
 * Registers the module's AutoCAD commands. Each handler first checks the licence and returns
 * silently if the check fails, then hands off to a workflow or live-update helper, creating a new
 * Workflow per call. JSDLIVESTRINGER and JSDLIVESTRINGEREDIT share Workflow.Stringer, and
 * JSDLIVEBALRAILS and JSDLIVEHANDRAIL share RailsCommand. Handlers with a try/catch write the
 * exception message to the active document's command line instead of letting it escape.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Licensing;
using UiText;
using B = IxteRo;
using W = TelsaNia;

namespace SelleTra
{
  public class Commands
  {
    /// <summary>
    /// Modal commands cannot run transparently; UsePickSet lets a command use objects selected
    /// before it started.
    /// </summary>
    [CommandMethod("NORVARO", CommandFlags.Modal)]
    public void Develop() { if (!LicenseManager.CheckLicense()) return;
      new Workflow().Develop(); }

    [CommandMethod("NORVAROEDIT", CommandFlags.UsePickSet)]
    public void Edit() { if (!LicenseManager.CheckLicense()) return;
      new Workflow().Edit(); }

    [CommandMethod("NORVAROREMOVE")]
    public void Remove() { if (!LicenseManager.CheckLicense()) return; LiveRemove.Show(); }

    [CommandMethod("JSDLIVESTRINGER", CommandFlags.UsePickSet)]
    public void Stringer() { if (!LicenseManager.CheckLicense()) return;
      new Workflow().Stringer(); }

    [CommandMethod("JSDLIVESTRINGEREDIT", CommandFlags.UsePickSet)]
    public void EditStringer() { if (!LicenseManager.CheckLicense()) return;
      new Workflow().Stringer(); }

    [CommandMethod("JSDLIVEBALRAILS", CommandFlags.UsePickSet)]
    public void Rails() { if (!LicenseManager.CheckLicense()) return;
      new Workflow().RailsCommand(); }

    [CommandMethod("JSDLIVEHANDRAIL", CommandFlags.UsePickSet)]
    public void Handrail() { if (!LicenseManager.CheckLicense()) return;
      new Workflow().RailsCommand(); }

    [CommandMethod("JSDLIVEBALSECTION")]
    public void Section() { if (!LicenseManager.CheckLicense()) return;
      try
      {
        var el = B.Commands.PickBalustrade();
        // If nothing is picked, nothing happens. The string cast yields null when the attribute is
        // absent, and that null is passed on.
        if (el != null) SectionInfills.Show(
          (string)el.Attribute(StringTable.GetString33()), null);
      } catch (System.Exception ex)
      { Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager
          .MdiActiveDocument.Editor.WriteMessage("Section Balustrade: " + ex.Message); }
    }

    [CommandMethod("JSDBALUSTERLENGTH")]
    public void BalusterLength() { if (!LicenseManager.CheckLicense()) return;
      try { Stairs.BalustradeCommands.RunBalustradeEdit(); }
      catch (System.Exception ex)
      { Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager
          .MdiActiveDocument.Editor.WriteMessage(
          "Balustrade Baluster Length: " + ex.Message); }
    }

    [CommandMethod("JSDLIVEWRAP", CommandFlags.Modal)]
    public void Wrap() { if (!LicenseManager.CheckLicense()) return;
      LiveWrap.Create(); }

    [CommandMethod("JSDLIVEWRAPEDIT", CommandFlags.Modal)]
    public void WrapEdit() { if (!LicenseManager.CheckLicense()) return;
      LiveWrap.Edit(); }

    /// <summary>
    /// JSDLIVEUPDATE and JSDLIVEUPDATEAUTO both flush the active document and differ only in the
    /// flag they pass.
    /// </summary>
    [CommandMethod("JSDLIVEUPDATE")]
    public void Update() { if (!LicenseManager.CheckLicense()) return;
      LiveEngine.Flush(Autodesk.AutoCAD.ApplicationServices.Application
        .DocumentManager.MdiActiveDocument, true); }

    [CommandMethod("JSDLIVEUPDATEAUTO")]
    public void Automatic() { if (!LicenseManager.CheckLicense()) return;
      LiveEngine.Flush(Autodesk.AutoCAD.ApplicationServices.Application
        .DocumentManager.MdiActiveDocument, false); }

    /// <summary>
    /// One LiveEngine.Pause call serves both commands: true pauses and false resumes.
    /// </summary>
    [CommandMethod("JSDLIVEPAUSE")]
    public void Pause() { if (!LicenseManager.CheckLicense()) return; LiveEngine.Pause(true); }

    [CommandMethod("JSDLIVERESUME")]
    public void Resume() { if (!LicenseManager.CheckLicense()) return; LiveEngine.Pause(false); }

    [CommandMethod("JSDLIVESTATUS")]
    public void Status() { if (!LicenseManager.CheckLicense()) return; LiveEngine.Status(); }

    // Drops a picked flight's pitch override and re-emits it.
    [CommandMethod("JSDLIVEPITCHRESET")]
    public void PitchReset() { if (!LicenseManager.CheckLicense()) return;
      try
      {
        var w = Workflow.Pick(false);
        // Only a picked element whose name matches the table string is handled; other picks and
        // cancellations return silently.
        if (w == null || w.Name != StringTable.GetCachedString549()) return;
        // The element is emitted to the active database only after its pitch child, if present,
        // has been removed.
        if (w.Element(Wk.FlightPitch) != null) w.Element(Wk.FlightPitch).Remove();
        Workflow.Emit(Autodesk.AutoCAD.ApplicationServices.Application
          .DocumentManager.MdiActiveDocument.Database, w);
      } catch (System.Exception ex)
      { Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager
          .MdiActiveDocument.Editor.WriteMessage("Pitch reset: " + ex.Message); }
    }

    /// <summary>
    /// Path extension, manual infills, linking and manualizing call their helpers with no local
    /// try/catch.
    /// </summary>
    [CommandMethod("JSDLIVEEXTENDPATH", CommandFlags.Modal)]
    public void ExtendPath() { if (!LicenseManager.CheckLicense()) return;
      LivePathExtensions.Extend(); }

    [CommandMethod("JSDLIVEMANUALINFILLS", CommandFlags.Modal)]
    public void ManualInfills() { if (!LicenseManager.CheckLicense()) return;
      LiveWrap.RegisterManual(); }

    [CommandMethod("JSDLIVEPROFILERESET")]
    public void ProfileReset() { if (!LicenseManager.CheckLicense()) return;
      try { DevelopmentEdits.Reset(); }
      catch (System.Exception ex)
      { Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager
          .MdiActiveDocument.Editor.WriteMessage("Profile reset: " + ex.Message); }
    }

    [CommandMethod("JSDLIVELINK", CommandFlags.Modal)]
    public void LinkExisting() { if (!LicenseManager.CheckLicense()) return;
      LiveLinkTools.LinkExisting(); }

    [CommandMethod("JSDLIVEBALMANUAL", CommandFlags.Modal)]
    public void Manualize() { if (!LicenseManager.CheckLicense()) return;
      LiveLinkTools.Manualize(); }
  }
}
