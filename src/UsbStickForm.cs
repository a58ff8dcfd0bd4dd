// UsbStickForm: pick the USB stick and the cards for the ECC boot stick.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Calnetro;

class UsbStickForm : Form
{
    public UsbDisk Disk;
    public bool On;
    public List<EccCard> Picked = new List<EccCard>();

    public UsbStickForm(List<EccCard> navi, List<EccCard> pre, bool on) { throw new NotSupportedException("UsbStickForm"); }
}
