// The per-layer editor: where each layer's core and experts go.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

class LayerWindow : Form
{
    readonly MainForm main;
    /// <summary>
    /// A list index is LayerPlan.Split + 1, so Split -1 shows as the first entry. Building a row
    /// adds one, and the Use button subtracts one.
    /// </summary>
    static readonly string[] Splits = { "card's choice", "all experts together", "down part with the core", "gate and up with the core" };

    public LayerWindow(MainForm main)
    {
        this.main = main;
        Text = "Layers: where each one goes"; ClientSize = new Size(900, 600); StartPosition = FormStartPosition.CenterParent;
        BackColor = Th.Bg; ForeColor = Th.Text; ShowIcon = false; MinimizeBox = false;
        var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Th.Card, GridColor = Th.Border, EnableHeadersVisualStyles = false, EditMode = DataGridViewEditMode.EditOnEnter };
        grid.DefaultCellStyle.BackColor = Th.Card; grid.DefaultCellStyle.ForeColor = Th.Text;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Th.Bg; grid.ColumnHeadersDefaultCellStyle.ForeColor = Th.Muted;
        // The place lambda below depends on this list's order: devices first, then RAM second to
        // last, then the drive last.
        var locs = main.LocNames().ToArray();
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Layer", ReadOnly = true, FillWeight = 8 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Core GB", ReadOnly = true, FillWeight = 10 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Experts GB", ReadOnly = true, FillWeight = 10 });
        var cCore = new DataGridViewComboBoxColumn { HeaderText = "Core on", FillWeight = 26, FlatStyle = FlatStyle.Flat }; cCore.Items.AddRange(locs);
        var cExp = new DataGridViewComboBoxColumn { HeaderText = "Experts on", FillWeight = 26, FlatStyle = FlatStyle.Flat }; cExp.Items.AddRange(locs);
        var cSplit = new DataGridViewComboBoxColumn { HeaderText = "Expert split", FillWeight = 20, FlatStyle = FlatStyle.Flat }; cSplit.Items.AddRange(Splits);
        grid.Columns.AddRange(cCore, cExp, cSplit);
        // A place from its name's position in the list: devices, then RAM, then the drive.
        Func<object, int> at = v => { int k = Array.IndexOf(locs, Convert.ToString(v)); return k >= 0 && k < locs.Length - 2 ? k : k == locs.Length - 1 ? -2 : -1; };
        // Bytes per GiB, for the two read-only size columns.
        const double G = 1073741824.0;
        foreach (LayerPlan r in main.Plan)
        {
            // The cells go by index: 3 is core place, 4 is experts place, 5 is split. The Use
            // button reads the same indices back.
            int i = grid.Rows.Add(r.Layer, (r.Core / G).ToString("0.00"), (r.Experts / G).ToString("0.00"), main.LocName(r.CoreAt), main.LocName(r.ExpAt), Splits[r.Split + 1]);
            // A layer with no expert bytes cannot have its experts place edited.
            if (r.Experts == 0) grid.Rows[i].Cells[4].ReadOnly = true;
            // The split can be edited only when the down part is a real share of the experts,
            // strictly between 0 and ExpAll.
            if (r.ExpDown <= 0 || r.ExpDown >= r.ExpAll) grid.Rows[i].Cells[5].ReadOnly = true;
        }
        var bar = new Panel { Dock = DockStyle.Bottom, Width = ClientSize.Width, Height = 48, BackColor = Th.Bg };   // built at the window's width, so the right-anchored buttons stay where they are put
        var ok = new Button { Text = "Use this plan", Left = 620, Top = 8, Width = 150, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Th.Accent, ForeColor = Color.White, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        var cancel = new Button { Text = "Cancel", Left = 780, Top = 8, Width = 100, Height = 32, FlatStyle = FlatStyle.Flat, ForeColor = Th.Text, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        ok.Click += (s, e) => {
            // EndEdit commits the cell still being edited, so its value is read below.
            grid.EndEdit();
            // Grid rows and Plan entries are matched by position; rows were added in Plan order.
            for (int i = 0; i < grid.Rows.Count && i < main.Plan.Count; i++)
            {
                LayerPlan r = main.Plan[i]; DataGridViewRow row = grid.Rows[i];
                r.CoreAt = at(row.Cells[3].Value);
                // A layer with no experts at all keeps its experts with its core.
                r.ExpAt = r.Experts > 0 || r.ExpAll > 0 ? at(row.Cells[4].Value) : r.CoreAt;
                r.Split = Array.IndexOf(Splits, Convert.ToString(row.Cells[5].Value)) - 1;
                // Each row's split is applied as it is read. PlanEdited runs once, after every row
                // is set.
                main.ApplySplit(r);
            }
            main.PlanEdited();
            DialogResult = DialogResult.OK;
        };
        bar.Controls.Add(ok); bar.Controls.Add(cancel);
        Controls.Add(grid); Controls.Add(bar);
        AcceptButton = ok; CancelButton = cancel;
    }
}
