// UsbStickForm: pick the USB stick and the cards for the ECC boot stick.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Calnetro;

/// <summary>
/// Modal dialog: the caller should read Disk, On and Picked only after DialogResult is OK, because
/// the Make button's handler sets those three fields only once every check has passed and the erase
/// warning is confirmed.
/// </summary>
class UsbStickForm : Form
{
    /// <summary>
    /// Stays null until the dialog ends with OK. Picked starts empty and is replaced as a whole,
    /// not appended to.
    /// </summary>
    public UsbDisk Disk;
    public bool On;
    public List<EccCard> Picked = new List<EccCard>();

    /// <summary>
    /// navi is the list of cards offered, and pre holds the ones ticked at start; they are matched
    /// with List.Contains, so by EccCard's equality. The value of on picks which radio button
    /// starts checked.
    /// </summary>
    public UsbStickForm(List<EccCard> navi, List<EccCard> pre, bool on)
    {
        Text = "ECC boot stick"; ClientSize = new Size(620, 430); StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        BackColor = Th.Bg; ForeColor = Th.Text; Font = new Font(ll.S("QYDf5DsRUZ4="), 9.5f);
        Controls.Add(new Label { Left = 20, Top = 16, Width = 580, Height = 22, Text = "USB stick (everything on it is erased)" });
        var disks = new ComboBox { Left = 20, Top = 42, Width = 580, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Th.Input, ForeColor = Th.Text };
        foreach (UsbDisk d in UsbStick.List()) disks.Items.Add(d);
        // The first stick is preselected, so the user can confirm at once when only one stick is
        // listed.
        if (disks.Items.Count > 0) disks.SelectedIndex = 0;
        Controls.Add(disks);
        // UsbStick.Error, if set, is shown in the error colour. Otherwise the label shows a hint
        // only when no stick was listed. UseMnemonic is off, so an ampersand in the error text
        // shows as typed.
        Controls.Add(new Label { Left = 20, Top = 72, Width = 580, Height = 20, ForeColor = UsbStick.Error != string.Empty ? Th.Bad : Th.Muted, UseMnemonic = false,
                                 Text = UsbStick.Error != string.Empty ? UsbStick.Error : disks.Items.Count == 0 ? "No USB stick found: plug one in and open this again." : string.Empty });
        Controls.Add(new Label { Left = 20, Top = 100, Width = 580, Height = 22, Text = "Cards" });
        var cards = new CheckedListBox { Left = 20, Top = 124, Width = 580, Height = 180, CheckOnClick = true, BackColor = Th.Input, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle };
        // Items are added in navi's order, so a checked index is also an index into navi; the Make
        // button's handler relies on this to map ticks back to cards.
        foreach (EccCard c in navi) cards.Items.Add(c.Model + "  (" + c.Pci + ")", pre.Contains(c));
        Controls.Add(cards);
        var rOff = new RadioButton { Left = 20, Top = 314, AutoSize = true, Text = "Turn ECC off", Checked = !on, ForeColor = Th.Text };
        var rOn = new RadioButton { Left = 200, Top = 314, AutoSize = true, Text = "Turn ECC on", Checked = on, ForeColor = Th.Text };
        Controls.Add(rOff); Controls.Add(rOn);
        var msg = new Label { Left = 20, Top = 344, Width = 580, Height = 24, ForeColor = Th.Bad, UseMnemonic = false };
        Controls.Add(msg);
        var ok = new Button { Text = "Make the stick", Left = 20, Top = 380, Width = 180, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Th.Accent, ForeColor = Color.White };
        var cancel = new Button { Text = "Cancel", Left = 480, Top = 380, Width = 120, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Th.Input, ForeColor = Th.Text, DialogResult = DialogResult.Cancel };
        Controls.Add(ok); Controls.Add(cancel); CancelButton = cancel;
        // The checks run in order: a stick must be chosen, then at least one card must be ticked,
        // then the erase must be confirmed. Any failure returns with the dialog still open and the
        // public fields unchanged.
        ok.Click += delegate
        {
            var d = disks.SelectedItem as UsbDisk;
            var picked = cards.CheckedIndices.Cast<int>().Select(i => navi[i]).ToList();
            if (d == null) { msg.Text = "Choose the USB stick."; return; }
            if (picked.Count == 0) { msg.Text = "Tick at least one card."; return; }
            if (MessageBox.Show(this, "Everything on " + d + " is erased. Go on?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The fields are assigned only here, after the user answered Yes.
            Disk = d; On = rOn.Checked; Picked = picked;
            DialogResult = DialogResult.OK; Close();
        };
    }
}
