/*
 * Shows a dialog where conversion rows are screened, filtered and picked before they are
 * converted, applied or restored. Each grid row carries its ConversionRow in Tag. Check boxes pick
 * the rows for execute and restore, while highlighted rows drive bulk target assignment, use
 * toggles and apply. Conversion and registry lookups go through AdvanceSteelConverter and
 * AdvanceConversionRegistry against the active document's database, and refreshArrows rereads the
 * registry after each batch to update the state column.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.BoundaryRepresentation;
using SelleTra;
using UiText;

namespace Stairs
{
    internal sealed class ConversionForm : Form
    {
        private readonly DataGridView grid;
        private readonly ComboBox category;
        private readonly ComboBox bulk;
        private readonly TextBox filter;
        private readonly Label status;

        internal ConversionForm(List<SelleTra.AdvanceSteelConverter.ConversionRow> rows)
        {
            grid = new DataGridView();
            category = new ComboBox();
            bulk = new ComboBox();
            filter = new TextBox();
            status = new Label();
            Text = StringTable.GetString743();
            Width = 1220;
            Height = 760;
            MinimumSize = new Size(960, 600);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font(StringTable.GetString193(), 9F);
            // Five layout rows from top to bottom: a 40 px scope bar, a 40 px action bar, the grid
            // filling the rest, a 48 px note and a 60 px button bar.
            var main = new TableLayoutPanel{Dock=DockStyle.Fill, ColumnCount=1, RowCount=5, Padding=new Padding(8)};
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); main.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute,40)); main.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute,48)); main.RowStyles.Add(new RowStyle(SizeType.Absolute,60)); Controls.Add(main);
            var scopeBar=panel();scopeBar.Controls.Add(label(StringTable.GetString744()));
            category.DropDownStyle=ComboBoxStyle.DropDownList;category.Width=180;category.Items.Add(StringTable.GetString745());
            // The fixed first entry is followed by each distinct category in sorted order. Setting
            // SelectedIndex here fires no filtering, because the handler is attached only at the
            // end of the constructor.
            foreach(var c in rows.Select(r=>r.Request.Category).Distinct().OrderBy(c=>c))category.Items.Add(c);category.SelectedIndex=0;
            scopeBar.Controls.Add(category);scopeBar.Controls.Add(label(StringTable.GetString746()));filter.Width=200;scopeBar.Controls.Add(filter);
            button(scopeBar,StringTable.GetString747(),()=>setAll(true));button(scopeBar,StringTable.GetString748(),()=>setAll(false));main.Controls.Add(scopeBar,0,0);
            var actionBar=panel();actionBar.Controls.Add(label(StringTable.GetString749()));
            // The bulk list and the grid's target column are filled from the same
            // PartTargets.Targets, so a value copied by assign is always one of the column's
            // items.
            bulk.DropDownStyle=ComboBoxStyle.DropDownList;bulk.Width=195;bulk.Items.AddRange(PartTargets.Targets.Cast<object>().ToArray());bulk.SelectedIndex=0;
            actionBar.Controls.Add(bulk);
            button(actionBar,StringTable.GetString750(),()=>assign());
            button(actionBar,StringTable.GetString751(),()=>use(true));button(actionBar,StringTable.GetString752(),()=>use(false));main.Controls.Add(actionBar,0,1);
            grid.Dock=DockStyle.Fill;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.RowHeadersVisible=true;
            grid.RowHeadersWidth=24;
            grid.MultiSelect=true;
            grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;grid.Columns.Add(new DataGridViewCheckBoxColumn{Name=StringTable.GetString753(),HeaderText=StringTable.GetString753(),FillWeight=35});
            grid.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.GetCachedString543(),HeaderText=StringTable.GetString754(),ReadOnly=true,FillWeight=45});grid.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.GetString755(),HeaderText=StringTable.GetString756(),ReadOnly=true,FillWeight=85});
            grid.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.GetString757(),HeaderText=StringTable.GetString758(),ReadOnly=true,FillWeight=140});grid.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.GetString759(),HeaderText=StringTable.GetString760(),ReadOnly=true,FillWeight=75});
            var target=new DataGridViewComboBoxColumn{Name=StringTable.GetString761(),HeaderText=StringTable.GetString762(),FillWeight=120}; target.Items.AddRange(PartTargets.Targets.Cast<object>().ToArray());grid.Columns.Add(target);
            grid.Columns.Add(new DataGridViewTextBoxColumn{Name=StringTable.GetString763(),HeaderText=StringTable.GetString764(),ReadOnly=true,FillWeight=210});
            // Cell values must follow the order in which the columns were added above. Tag keeps
            // the ConversionRow so every handler can map a grid row back to its request.
            foreach(var row in rows){int i=grid.Rows.Add(new object[]{row.Use,row.Request.SourceHandle,row.Request.Category,$"{row.Request.Layer}{StringTable.GetCachedString354()}{row.Request.SourceKey}",row.Current,row.Request.Target,row.Status});grid.Rows[i].Tag=row;}
            grid.ClearSelection();main.Controls.Add(grid,0,2);
            main.Controls.Add(new Label{Dock=DockStyle.Fill,Text=StringTable.GetString765()},0,3);
            var buttons=panel();button(buttons,StringTable.GetString766(),()=>execute());button(buttons,StringTable.GetString767(),()=>apply(false));
            button(buttons,StringTable.GetString768(),()=>apply(true));button(buttons,StringTable.GetString769(),()=>restore());button(buttons,StringTable.GetString770(),Close);
            status.AutoSize=true;status.Padding=new Padding(4,6,0,0);buttons.Controls.Add(status);main.Controls.Add(buttons,0,4);
            // Committing as soon as a cell turns dirty makes a check box click or a combo choice
            // land in Value at once, without leaving the cell.
            category.SelectedIndexChanged+=(_,__)=>filterRows();filter.TextChanged+=(_,__)=>filterRows();grid.CurrentCellDirtyStateChanged+=(_,__)=>{if(grid.IsCurrentCellDirty)grid.CommitEdit(DataGridViewDataErrorContexts.Commit);};
        }

        private static FlowLayoutPanel panel(){var p=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true,AutoScroll=true,Margin=new Padding(0)};return p;}
        private static Label label(string t)=>new Label{Text=t,AutoSize=true,Padding=new Padding(0,6,0,0)};
        /// <summary>
        /// Any exception from a button action is written in full to the active document's editor,
        /// when one is open, and shown as a message box. This is how the ArgumentExceptions for an
        /// empty selection reach the user.
        /// </summary>
        private static void button(Control parent,string text,Action action){var b=new Button{Text=text,AutoSize=true,Height=30};b.Click+=(_,__)=>{try{action();}catch(Exception ex){Autodesk.AutoCAD.ApplicationServices.Document doc=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;if(doc!=null)doc.Editor.WriteMessage(StringTable.aPc()+ex);MessageBox.Show(parent.FindForm(),ex.Message,StringTable.GetCachedString468());}};parent.Controls.Add(b);}
        /// <summary>
        /// Works on highlighted rows, not checked ones, and keeps only the visible rows in grid
        /// order. Throws when none are left.
        /// </summary>
        private List<DataGridViewRow>selectedRows(){grid.EndEdit();var selected=grid.SelectedRows.Cast<DataGridViewRow>().Where(r=>r.Visible).OrderBy(r=>r.Index).ToList();if(selected.Count==0)throw new ArgumentException(StringTable.GetString771());return selected;}
        /// <summary>
        /// The current cell and the selection are cleared first because a DataGridView refuses to
        /// hide the row that holds the current cell. Visibility is then decided per row by
        /// PlateFitter.MatchesFilter from the category and the filter text.
        /// </summary>
        private void filterRows(){grid.EndEdit();grid.CurrentCell=null;grid.ClearSelection();foreach(DataGridViewRow row in grid.Rows){var r=(AdvanceSteelConverter.ConversionRow)row.Tag;row.Visible=PlateFitter.MatchesFilter(r.Request.Category,r.Request.Layer,r.Request.SourceKey,(string)category.SelectedItem,filter.Text);}}
        /// <summary>
        /// Only rows visible under the current filter are ticked or cleared.
        /// </summary>
        private void setAll(bool value){foreach(DataGridViewRow row in grid.Rows)if(row.Visible)row.Cells[StringTable.GetString753()].Value=value;}
        private void use(bool value){foreach(var row in selectedRows())row.Cells[StringTable.GetString753()].Value=value;}
        /// <summary>
        /// Copies the bulk target into each highlighted row and also ticks it, so the row is picked
        /// for the next execute.
        /// </summary>
        private void assign(){var rows=selectedRows();foreach(var row in rows){row.Cells[StringTable.GetString761()].Value=(string)bulk.SelectedItem;row.Cells[StringTable.GetString753()].Value=true;}status.Text=rows.Count+StringTable.GetString772();}
        /// <summary>
        /// Picks rows by their check box, skipping hidden rows even when they are checked. It
        /// writes the grid's target choice back into Request.Target, so the conversion uses what
        /// the user chose in the grid.
        /// </summary>
        private List<AdvanceSteelConverter.ConversionRow>selected(){grid.EndEdit();var list=new List<AdvanceSteelConverter.ConversionRow>();foreach(DataGridViewRow row in grid.Rows)if(row.Visible&&Convert.ToBoolean(row.Cells[StringTable.GetString753()].Value)){var r=(AdvanceSteelConverter.ConversionRow)row.Tag;r.Request.Target=(string)row.Cells[StringTable.GetString761()].Value;list.Add(r);}return list;}
        /// <summary>
        /// Passes the highlighted rows and the flag to ApplyRows, then rereads the registry for the
        /// state column.
        /// </summary>
        private void apply(bool value){var rows=selectedRows();AdvanceSteelConverter.ApplyRows(rows.Select(r=>(AdvanceSteelConverter.ConversionRow)r.Tag),value);refreshArrows();status.Text=rows.Count+StringTable.GetString773();}
        private void execute()
        {
            var rows=selected();if(rows.Count==0)throw new ArgumentException(StringTable.GetString776());
            var db=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;var records=AdvanceConversionRegistry.Read(db);
            // A bridge is fetched only when some picked row has a target other than the
            // GetString774 value and either has no registry record or has a record whose
            // destination no longer exists. Otherwise null is passed. For example, two rows whose
            // recorded destinations both still exist get null.
            var advance=rows.Any(r=>r.Request.Target!=StringTable.GetString774()&&(!records.ContainsKey(r.Request.SourceKey)||!AdvanceConversionRegistry.DestinationExists(db,records[r.Request.SourceKey])))?AdvanceSteelConverter.GetBridge():null;Enabled=false;int ok=0,bad=0;
            // One row's failure does not stop the batch: its message goes to the status cell and
            // the editor and counts as bad. A success unticks the row so a rerun skips it. Refresh
            // after each row shows progress.
            try{foreach(DataGridViewRow row in grid.Rows){var request=(AdvanceSteelConverter.ConversionRow)row.Tag;if(!rows.Contains(request))continue;try{row.Cells[StringTable.GetString763()].Value=AdvanceSteelConverter.ConvertRow(request,advance);row.Cells[StringTable.GetString753()].Value=false;ok++;}catch(Exception ex){row.Cells[StringTable.GetString763()].Value=ex.Message;bad++;Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(StringTable.GetString777()+request.Request.SourceHandle+StringTable.GetCachedString678()+ex);}grid.Refresh();}
            // The form is disabled during the run, and finally re-enables it even if refreshArrows
            // or Regen throws.
            refreshArrows();status.Text=ok+StringTable.GetString778()+bad+StringTable.GetString779();Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.Regen();}finally{Enabled=true;}
        }
        private void restore()
        {var rows=selected();AdvanceSteelConverter.RestoreRows(rows);refreshArrows();}
        /// <summary>
        /// A row counts as converted only if the registry holds a record for its source key, that
        /// record's destination still exists, and its GetString739 attribute differs from the
        /// GetString742 value. The state cell shows GetString775 in that case and GetString774
        /// otherwise.
        /// </summary>
        private void refreshArrows(){var db=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;var records=AdvanceConversionRegistry.Read(db);foreach(DataGridViewRow row in grid.Rows){var request=(AdvanceSteelConverter.ConversionRow)row.Tag;bool converted=records.TryGetValue(request.Request.SourceKey,out var record)&&AdvanceConversionRegistry.DestinationExists(db,record);row.Cells[StringTable.GetString759()].Value=converted&&(string)record.Attribute(StringTable.GetString739())!=StringTable.GetString742()?StringTable.GetString775():StringTable.GetString774();}}
    }
}
