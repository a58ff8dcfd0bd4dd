// One row of the Place board (a GPU, RAM or the drive): its layer sliders, labels, stacked bar and the table chip.
using System.Drawing;
using System.Windows.Forms;

class Lane : Panel
{
    public int Dest;                        // lane index: GPUs, then RAM, then the drive
    public bool IsRam, IsDrive, Whole;      // Whole: a remote device taken as one block
    public bool HasExperts, Dense;
    public Color Col;
    public string Title = string.Empty, Sub = string.Empty, Info = string.Empty;
    public double Cap, CoreGB, KvGB, ExpGB, OtherGB, TableGB;
    public Slider SCore = new Slider(), SExp = new Slider();
    public Label LCore = new Label { AutoSize = false, UseMnemonic = false }, LExp = new Label { AutoSize = false, UseMnemonic = false };
    public Label Chip;                      // the big-table chip while it sits here

    public Lane()
    {
        Controls.Add(SCore); Controls.Add(SExp);
        Controls.Add(LCore); Controls.Add(LExp);
    }

    // Places the sliders, labels and chip for the current width.
    public void Layout2() { }
}
