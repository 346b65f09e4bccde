/*
 * Keeps a per-user XML library of infill or baluster definitions and lets the user browse, add and
 * edit them in a modal WinForms dialogue shown inside AutoCAD. The baluster flag picks one of two
 * library files; each load combines the stored entries with built-in bar elements, and each change
 * rewrites the whole list. PickInfillElement builds the dialogue around shared closure state (the
 * loaded items, the filtered visible list and the selected element), which the search, list,
 * preview and button handlers all read and update. New entries come from a section editor, a
 * picked drawing curve, a model file or a preset file. Model-based entries also save an .nml file
 * beside the library and point to it through their File attribute.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace App.FieldReset
{
  internal static class InfillLibrary
  {
    private static string Folder
    {
      get
      {
        // Per-user folder under local application data; it holds both library XML files and every
        // .nml file the dialogue writes.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELROZO", "BalustradeDesigner");
      }
    }

    private static string LibraryPath(bool baluster)
    {
      // The plain file name is passed through SectionXml.MapKey before being joined to the folder,
      // so the name on disk is whatever MapKey returns.
      return Path.Combine(Folder, SectionXml.MapKey(baluster ? "balusters.xml" : "infills.xml"));
    }

    private static List<XElement> LoadItems(bool baluster)
    {
      var path = LibraryPath(baluster);
      // A missing library file is not an error: it gives an empty stored list, so only the
      // built-in entries appear.
      var stored = (File.Exists(path) ? (XElement.Load(path).Elements("Infill")) : (Enumerable.Empty<XElement>()));
      // Stored entries and the built-in bar elements are combined through SectionXml.MergeUnique
      // on every load, so the returned list can hold more than the file does.
      return SectionXml.MergeUnique(stored, SectionXml.BuildBarElements());
    }

    private static void SaveItems(List<XElement> items, bool baluster)
    {
      Directory.CreateDirectory(Folder);
      var path = LibraryPath(baluster);
      // The full document is written to a side file first, so the live library is only touched
      // after the new content has been saved completely.
      var temporary = path + ".new";
      new XElement("Infills", items).Save(temporary);
      // An existing library is swapped in with the previous copy kept as .bak; on the first save
      // there is nothing to replace, so the side file is just renamed.
      if (File.Exists(path)) File.Replace(temporary, path, path + ".bak"); else File.Move(temporary, path);
    }

    internal static void ShowPicker(Form owner, bool baluster)
    {
      // Same dialogue with insertBlock set, which only changes the OK button's caption; the chosen
      // element is not returned from here.
      PickInfillElement(owner, baluster, true);
    }

    internal static XElement PickInfillElement(Form owner, bool baluster = false, bool insertBlock = false)
    {
      // items is the full mutable list that gets saved, visible is the filtered view behind the
      // list box, and selected tracks the current row; all handlers below share these three.
      var items = LoadItems(baluster);
      var visible = new List<XElement>();
      XElement selected = null;
      var form = new Form();
      form.Text = (baluster ? "Select Baluster" : "Select Infill");
      form.ClientSize = new Size(780, 570);
      form.Font = new Font("Segoe UI", 10f);
      form.StartPosition = FormStartPosition.CenterParent;
      try
      {
        var search = new TextBox { Left = 18, Top = 18, Width = 355 };
        var list = new ListBox { Left = 18, Top = 58, Width = 355, Height = 335, HorizontalScrollbar = true };
        var picture = new PictureBox { Left = 390, Top = 18, Width = 370, Height = 300 };
        var modelPreview = new global::Stairs.InfillLibraryPreviewControl { Left = 390, Top = 18, Width = 370, Height = 300, Visible = false };
        var info = new Label { Left = 390, Top = 328, Width = 370, Height = 100 };
        form.Controls.AddRange(new Control[] { search, list, picture, modelPreview, info });
        Action refresh = new Action(delegate ()
        {
          visible = items.Where(delegate (XElement item)
          {
            // In baluster mode, entries carrying the mark attribute are hidden. A missing Name
            // counts as empty, so such an entry only shows while the search box is empty, because
            // IndexOf of an empty string returns 0.
            return !(baluster && SectionXml.HasMarkAttribute(item)) && ((string)item.Attribute("Name") ?? string.Empty).IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0;
          }).ToList();
          list.Items.Clear();
          foreach (var item in visible) list.Items.Add((string)item.Attribute("Name"));
          // Clearing the list resets its index to -1, so setting 0 here always raises
          // SelectedIndexChanged and refreshes the preview and info text.
          if (visible.Count > 0) list.SelectedIndex = 0;
        });
        list.SelectedIndexChanged += delegate (object sender, EventArgs e)
        {
          // Indexes into visible, not items, because list rows mirror the filtered view
          // one-to-one.
          selected = list.SelectedIndex < 0 ? null : visible[list.SelectedIndex];
          // Width and Height default to 0 when absent and are formatted with up to three decimals,
          // for example 12.5 shows as "12.5" and 12 as "12".
          info.Text = selected == null ? string.Empty : (string)selected.Attribute("Name") + "\n" + ((string)selected.Attribute("Source") ?? "AutoCAD") + "\nWidth " + SelleTra.Workflow.ReadDouble(selected, "Width", 0.0).ToString("0.###") + " mm   Height " + SelleTra.Workflow.ReadDouble(selected, "Height", 0.0).ToString("0.###") + " mm";
          // Only entries whose Source is Model use the 3D preview; every other entry, including
          // one with no Source, is drawn on the picture box.
          modelPreview.Visible = selected != null && (string)selected.Attribute("Source") == "Model";
          picture.Visible = !modelPreview.Visible;
          if (modelPreview.Visible)
          {
            modelPreview.BringToFront();
            try
            {
              modelPreview.ShowDefinition(global::Stairs.StoredInfillFile.Load((string)selected.Attribute("File")));
            }
            catch (Exception ex)
            {
              // A stored model that cannot be loaded shows its error text in the preview instead
              // of breaking the dialogue.
              modelPreview.FillText(ex.Message);
            }
          }
          // Forces the Paint handler to redraw the 2D preview for the newly selected entry.
          picture.Invalidate();
        };
        search.TextChanged += delegate (object sender, EventArgs e)
        {
          refresh();
        };
        picture.Paint += delegate (object sender, PaintEventArgs e)
        {
          if (selected == null) return;
          try
          {
            var profile = selected.Element("RailProfile");
            // A stored RailProfile is drawn directly; otherwise a shape is built from the entry,
            // captured as a "Section" profile for drawing, and disposed afterwards.
            if (profile != null) SelleTra.RailProfiles.Preview(e.Graphics, picture.Width, picture.Height, profile);
            else using (var shape = SelleTra.SectionInfills.Shape(selected)) SelleTra.RailProfiles.Preview(e.Graphics, picture.Width, picture.Height, SelleTra.RailProfiles.Capture(shape, "Section"));
          }
          catch (Exception ex)
          {
            // Drawing errors are painted in red inside the preview rather than thrown from the
            // paint event.
            e.Graphics.DrawString(ex.Message, form.Font, Brushes.Firebrick, 8f, 8f);
          }
        };
        Action<XElement> add = new Action<XElement>(delegate (XElement element)
        {
          // Null means the source dialogue was cancelled, so nothing is added or saved.
          if (element == null) return;
          // Each new entry gets a fresh 32-hex-digit Id, replacing the placeholder Id of 0 set by
          // the capture methods.
          element.SetAttributeValue("Id", Guid.NewGuid().ToString("N"));
          items.Add(element);
          SaveItems(items, baluster);
          // Clearing the search makes the filter match every name so the new entry can be found in
          // visible; FindIndex returns -1, leaving no row selected, when the entry stays hidden
          // (for example a marked entry in baluster mode).
          search.Text = string.Empty;
          refresh();
          list.SelectedIndex = visible.FindIndex(delegate (XElement item)
          {
            return (string)item.Attribute("Id") == (string)element.Attribute("Id");
          });
        });
        WorkflowUtilities.CreateButton(form, 405, "Add from Design Section", new Action(delegate ()
        {
          // The current selection is passed as a starting point for the editor only when it has no
          // mark attribute; otherwise the editor starts empty.
          var element = SelleTra.SectionInfills.EditSection(selected != null && !SectionXml.HasMarkAttribute(selected) ? selected : null);
          add(element);
        }), 18, 220);
        if (!baluster)
        {
          WorkflowUtilities.CreateButton(form, 405, "Add from finished .dwg...", new Action(delegate ()
          {
            var element = CaptureProfileInfill(form);
            add(element);
          }), 250, 210);
          WorkflowUtilities.CreateButton(form, 405, "Add from Model (.ifc/.rvt/.gltf/.glb)...", new Action(delegate ()
          {
            add(CaptureModelInfill(form));
          }), 472, 288);
        }
        WorkflowUtilities.CreateButton(form, 449, "Rename or Refine Selected", new Action(delegate ()
        {
          if (selected == null) return;
          var current = selected;
          // Marked entries never reach the editor. For them the null replacement leads to the
          // exception below, while a cancelled edit just returns.
          var replacement = SectionXml.HasMarkAttribute(current) ? null : SelleTra.SectionInfills.EditSection(current);
          if (replacement == null)
          {
            if (SectionXml.HasMarkAttribute(current)) throw new ArgumentException("A balustrade belongs to one collection only.");
            return;
          }
          // The replacement keeps the old Id so the entry's identity survives the edit.
          replacement.SetAttributeValue("Id", (string)current.Attribute("Id"));
          // IndexOf compares XElement references, and selected came from items through visible, so
          // the edited entry is replaced in place.
          items[items.IndexOf(current)] = replacement;
          SaveItems(items, baluster);
          // The list is rebuilt, and the selection moves back to the first visible row.
          refresh();
        }), 18, 300);
        if (!baluster)
          WorkflowUtilities.CreateButton(form, 449, "Add from Preset File...", new Action(delegate ()
          {
            var file = global::Stairs.PresetPicker.PickPresetFile(form);
            if (file == null) return;
            // The preset is loaded from a temporary copy and takes its name from the preset file
            // name.
            var infill = LoadModelInfill(Application.DocumentManager.MdiActiveDocument.Database, file);
            Directory.CreateDirectory(Folder);
            var path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".nml");
            IxteRo.Store.SaveInfill(Application.DocumentManager.MdiActiveDocument.Database, infill, path);
            // Unlike the model capture, Height is fixed at 12 instead of being measured.
            add(new XElement("Infill", new XAttribute("Name", infill.Name ?? "Selected Model"), new XAttribute("Source", "Model"), new XAttribute("Id", 0), new XAttribute("Width", infill.Width), new XAttribute("Height", 12.0), new XAttribute("File", path), new XAttribute("Block", infill.Block)));
          }), 328, 280);
        var ok = new Button { Text = insertBlock ? "Insert Pickets Block" : "Select in Infill Dialogue", Left = 620, Top = 520, Width = 140, Height = 34, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 490, Top = 520, Width = 115, Height = 34, DialogResult = DialogResult.Cancel };
        form.Controls.AddRange(new Control[] { ok, cancel });
        // Enter and Esc trigger OK and Cancel, and their DialogResult values close the modal
        // dialogue.
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // Fills the list before showing the form so the first match is already selected.
        refresh();
        if (Application.ShowModalDialog(form) != DialogResult.OK || selected == null) return null;
        // A copy of the selection is returned, so later changes by the caller do not alter the
        // library list.
        return new XElement(selected);
      }
      finally { if (form != null) form.Dispose(); }
    }

    private static IxteRo.Infill LoadModelInfill(Database database, string file)
    {
      Directory.CreateDirectory(Folder);
      // The unique name keeps the temporary copy from clashing with existing files in the library
      // folder.
      var copy = Path.Combine(Folder, "Model-" + Guid.NewGuid().ToString("N") + ".nml");
      try
      {
        File.Copy(file, copy);
        var infill = IxteRo.Store.LoadInfill(database, copy);
        infill.Name = Path.GetFileNameWithoutExtension(file);
        return infill;
      }
      finally
      {
        // The temporary copy is removed whether loading succeeds or throws.
        if (File.Exists(copy)) File.Delete(copy);
      }
    }

    private static XElement CaptureModelInfill(Form owner)
    {
      // Used here as a file chooser with a filter for model formats; null means the user
      // cancelled.
      var file = global::Stairs.InfillLibrary.ShowTextInputDialog(owner, "Select Model File", "Autodesk BIM Components (*.ifc;*.rvt;*.gltf;*.glb)|*.ifc;*.rvt;*.gltf;*.glb");
      if (file == null) return null;
      var document = Application.DocumentManager.MdiActiveDocument;
      var infill = IxteRo.Store.Capture(document, owner, file, false);
      if (infill == null) return null;
      Directory.CreateDirectory(Folder);
      var path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".nml");
      IxteRo.Store.SaveInfill(document.Database, infill, path);
      var entities = IxteRo.Store.Entities(document.Database, infill);
      var height = 0.0;
      try
      {
        foreach (var entity in entities)
        {
          var extents = entity.GeometricExtents;
          // Height is the tallest single entity's Z span, not the combined span: entities covering
          // Z 0–900 and 100–1100 give 1000, not 1100.
          height = Math.Max(height, extents.MaxPoint.Z - extents.MinPoint.Z);
        }

        // Fails when no entity is a Solid3d or BlockReference; the entities are still disposed in
        // the finally block.
        if (!entities.Any(delegate (Entity entity)
        { return entity is Solid3d || entity is BlockReference; }))
          throw new ArgumentException("The selected model contains no physical three-dimensional entities.");
      }
      finally
      { foreach (var entity in entities) entity.Dispose(); }
      // Name holds the full file path, and Height is at least 0.1, so a flat model with zero Z
      // span is stored as 0.1.
      return new XElement("Infill", new XAttribute("Name", file), new XAttribute("Source", "Model"), new XAttribute("Id", 0), new XAttribute("Width", infill.Width), new XAttribute("Height", Math.Max(0.1, height)), new XAttribute("File", path), new XAttribute("Block", infill.Block));
    }

    private static XElement CaptureProfileInfill(Form owner)
    {
      var document = Application.DocumentManager.MdiActiveDocument;
      XElement profile;
      // Hides the owner dialogue while the user picks in the drawing and restores it afterwards.
      using (document.Editor.StartUserInteraction(owner.Handle))
      {
        var result = document.Editor.GetEntity("\nSelect shape curve drawn at the required scale: ");
        if (result.Status != PromptStatus.OK) return null;
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
          var curve = transaction.GetObject(result.ObjectId, OpenMode.ForRead) as Curve;
          if (curve == null) throw new ArgumentException("Select one open Line, Polyline or Spline as the inner section curve.");
          // The curve is cloned so the transform below changes only a detached copy, never the
          // database object; nothing is written, so the transaction is never committed.
          using (var local = (Curve)curve.Clone())
          {
            // CurrentUserCoordinateSystem maps UCS to WCS, so its inverse expresses the curve in
            // the current UCS before capture.
            local.TransformBy(document.Editor.CurrentUserCoordinateSystem.Inverse());
            profile = SelleTra.RailProfiles.Capture(local, "RailProfile");
          }
        }
      }
      using (var settings = new SelleTra.SettingsForm("Create Extruded Baluster", false))
      {
        var tab = settings.Tab("Extrusion");
        // Extrusion width defaults to 12 mm and is limited to 0.1–1000 mm.
        settings.AddNumber(tab, "Width", "Width (mm):", 12.0, 0.1, 1000.0, 18);
        var name = new TextBox { Left = 18, Top = 85, Width = 600, Text = "Extruded Baluster" };
        tab.Controls.Add(name);
        settings.Help(tab, "Draw the inner section curve at full scale in mm, using its local axis as the tangent of the top rail. The dialogue offsets it by Top Rail Offset, converts it to the left-facing section, and extrudes it on Line 1 x-x.", 135);
        if (Application.ShowModalDialog(settings) != DialogResult.OK) return null;
        var section = new XElement(profile);
        // The captured profile is copied and renamed RailProfile, which is the child the Paint
        // handler looks for first.
        section.Name = "RailProfile";
        // The extrusion width typed in the dialogue is written as the entry's Height, while its
        // Width attribute is read from the captured profile (0 when absent).
        return new XElement("Infill", new XAttribute("Name", name.Text), new XAttribute("Source", "AutoCAD"), new XAttribute("Id", 0), new XAttribute("Width", SelleTra.Workflow.ReadDouble(profile, "Width", 0.0)), new XAttribute("Height", settings.Numbers["Width"].Value), section);
      }
    }
  }
}
