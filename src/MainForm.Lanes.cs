/*
 * Turns the layer plan into per-location counts and back, and draws one Lane control for each used
 * device, plus one for system RAM and one for the drive. The core part's counts live in cCnt and
 * the expert part's counts in eCnt. Both arrays have length used-device-count + 2: slot r is RAM
 * and slot r+1 is the drive. Plan entries instead mark RAM as -1 and the drive as -2. A slider
 * move goes through OnSlider and MoveLayers, which shift counts between slots; then PlanFromCounts
 * rebuilds the plan and RefreshAll redraws. WhereText and ShowWhere read the plan back into a
 * per-location table that lists remote devices before local ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal partial class MainForm:Form
{
    // Keep counts in sync with an edited plan; with remote devices in use, rebuild the plan from the counts.
    public void PlanEdited()
    {
        // Marks the plan as hand-ordered. The remote branch below clears this again after it
        // replaces the plan with one generated from the counts.
        customOrder=true;
        CountsFromPlan();
        if(AnyRemote)
        {
            // PlanFromCounts overwrites the edited order, so when a remote device is in use only
            // the per-slot counts of the edit survive.
            PlanFromCounts();
            customOrder=false;
            Status(ll.S("3Irf22ajWJ/PDtGMvos="),Th.Warn);
        }
        RefreshAll();
    }

    /// <summary>
    /// Removes two regex patterns from a device name and trims the rest. A null name gives an empty
    /// string instead of throwing.
    /// </summary>
    static string ShortGpu(string n)
    {
        return Regex.Replace(Regex.Replace(n??string.Empty,ll.S("WIDHxiEW"),string.Empty),ll.S("WIDe1iEW"),string.Empty).Trim();
    }

    /// <summary>
    /// True when at least one device is both selected for use and remote. Remote devices that are
    /// not in use do not count.
    /// </summary>
    bool AnyRemote { get{ return gpus.Any(delegate(Gpu g){return g.Use&&g.Remote;}); } }

    /// <summary>
    /// Returns indexes into Used(): every remote device first, then every local one, each group in
    /// its original order. For example, remote flags [false,true,false] give [1,0,2].
    /// </summary>
    List<int> DevOrder()
    {
        List<Gpu> U=Used();
        List<int> o=Enumerable.Range(0,U.Count).Where(delegate(int i){return U[i].Remote;}).ToList();
        o.AddRange(Enumerable.Range(0,U.Count).Where(delegate(int i){return !U[i].Remote;}));
        return o;
    }

    /// <summary>
    /// Picks where the output part lives. The second fixed combo entry gives -1 (RAM), and a picked
    /// device gives its index. Otherwise it uses the last entry of DevOrder, which is a local
    /// device whenever any local device is in use. With no used device, or when any layer core sits
    /// in RAM or on the drive, the result is -1.
    /// </summary>
    int OutputLoc()
    {
        if(cOutWhere!=null&&cOutWhere.SelectedIndex==1) return -1;
        // This combo has two fixed entries before the device entries, hence fixedItems 2.
        int p=DevPick(cOutWhere,2);
        if(p>=0) return p;                          
        List<int> o=DevOrder();                        
        if(o.Count==0) return -1;
        // An empty plan counts as having all layers on devices, because All is true for an empty
        // list.
        return(Plan.Count==0||Plan.All(delegate(LayerPlan r){return r.CoreAt>=0;}))?o.Last():-1;
    }

    /// <summary>
    /// Usable GB on a device is free memory minus a reserve. The reserve is a fixed 2 GB for remote
    /// devices of one particular kind and the nKeepGpu setting for everything else. The result can
    /// be negative when free memory is below the reserve.
    /// </summary>
    double Cap(Gpu g)
    {
        return g.FreeGB-((g.Remote&&g.Kind==ll.S("UbXt"))?2.0:(double)nKeepGpu.Value);
    }

    /// <summary>
    /// Discards every lane and builds one per slot: used devices 0..r-1, then RAM at r and the
    /// drive at r+1. It also replaces cCnt and eCnt with zero-filled arrays of length r+2.
    /// </summary>
    void RebuildLanes()
    {
        if(board==null) return;
        board.SuspendLayout();
        // The shared chip is detached before the lanes are disposed, because disposing a control
        // disposes its child controls. The host's Chip reference is cleared as well.
        if(chip!=null&&chip.Parent!=null)
        {
            Lane host=chip.Parent as Lane;
            chip.Parent.Controls.Remove(chip);
            if(host!=null) host.Chip=null;
        }
        foreach(Lane x in lanes){ x.Dispose(); }
        board.Controls.Clear();
        lanes.Clear();
        List<Gpu> U=Used();
        int r=U.Count;
        cCnt=new int[r+2];eCnt=new int[r+2];
        for(int d=0;d<r+2;d++)
        {
            Lane ln=new Lane();ln.Dest=d;ln.IsRam=(d==r);ln.IsDrive=(d==r+1);
            if(d<r&&U[d].Remote)
            {
                // A whole remote device: one block.
                Gpu rg=U[d];
                ln.Whole=true;
                // This kind of remote device gets a colour mixed from the RAM colour and a brand
                // colour. Other devices cycle through the palette by slot index, so slot 9 with 8
                // colours reuses colour 1.
                ln.Col=rg.Kind==ll.S("UbXt")?Th.Mix(Th.RamColor,Th.Brand2,0.35):Th.GpuColors[d%Th.GpuColors.Length];
                ln.Title=(rg.Kind==ll.S("UbXt")?ll.S("fKXZ/CtDWIuVLD96i4iX6HotQusyITpYqJzeNz5mX1s="):ShortGpu(rg.Name))+ll.S("MsWY")+rg.TotalGB.ToString(ll.S("Ig=="))+ll.S("MqL6");
                ln.Sub=ll.S("b5zZ/HxfWIq6MA==")+rg.Rig+ll.S("IIXc5jA=")+rg.BwGBs.ToString(ll.S("Ig=="))+ll.S("IIvf4yk+");
            }
            else if(d<r)
            {
                ln.Col=Th.GpuColors[d%Th.GpuColors.Length];
                // The title strips a regex pattern from the device id and then appends the total
                // size.
                ln.Title=Regex.Replace(U[d].Id,ll.S("q9PH22al3ri+Pw=="),string.Empty)+ll.S("MsWY")+U[d].TotalGB.ToString(ll.S("Ig=="))+ll.S("MqL6");
                ln.Sub=U[d].Name+ll.S("IIbE4Nc=")+U[d].BwGBs.ToString(ll.S("Ig=="))+ll.S("IIvf4yk+");
            }
            else if(d==r)
            {
                ln.Col=Th.RamColor;
                ln.Title=ll.S("QKT1q34R")+ramTotal.ToString(ll.S("Ig=="))+ll.S("MqL6");
                ln.Sub=ll.S("IsXy5X1FJA==")+nRamBw.Value+ll.S("Ig==");
            }
            else
            {
                ln.Col=Th.DriveColor;
                ln.Title=ll.S("WIuHqWhC");
                // The drive subtitle takes the lDrive text with one character removed and trimmed.
                // When what remains equals a particular text, a fixed substitute is used instead.
                ln.Sub=(lDrive.Text.Replace(ll.S("fw=="),string.Empty).Trim()==ll.S("Pw==")?ll.S("26acYV9RSQ=="):lDrive.Text.Replace(ll.S("fw=="),string.Empty).Trim())+ll.S("IIDlogVv")+nDiskBw.Value+ll.S("Ig==");
            }
            ln.SCore.Fill=ln.SExp.Fill=ln.Col;
            // captured pins this iteration's lane for the handlers below. The handlers ignore
            // changes while loading is set, so slider values set by code do not reach OnSlider.
            Lane captured=ln;
            ln.SCore.ValueChanged+=delegate(object s,EventArgs e){if(!loading)OnSlider(captured,true);};
            ln.SExp.ValueChanged+=delegate(object s,EventArgs e){if(!loading)OnSlider(captured,false);};
            // RAM and drive lanes accept a drop that moves the tables there.
            if(ln.IsRam||ln.IsDrive)
            {
                ln.DragEnter+=delegate(object s,DragEventArgs e){e.Effect=e.Data.GetDataPresent(typeof(string))?DragDropEffects.Move:DragDropEffects.None;};
                // A drop sets tablesAt to -2 on the drive lane or -1 on the RAM lane, the same
                // location codes Plan uses, and then refreshes.
                ln.DragDrop+=delegate(object s,DragEventArgs e){tablesAt=captured.IsDrive?-2:-1;RefreshAll();};
            }
            lanes.Add(ln);
            board.Controls.Add(ln);
        }
        board.ResumeLayout();
        ApplyTheme(board);
        // LayoutLanes positions the new lanes, and FillDraftDevs refreshes the device combo boxes
        // for the new device list.
        LayoutLanes();
        FillDraftDevs();
    }

    /// <summary>
    /// Refills three combo boxes, each with its fixed leading entries followed by device labels. A
    /// box keeps its previous selection when the same text is still present and otherwise falls
    /// back to index 0. loading is held true meanwhile so these selection changes stay quiet. It is
    /// then restored to its former value rather than to false, so a call made while already loading
    /// leaves loading set.
    /// </summary>
    void FillDraftDevs()
    {
        if(cDraftDev==null) return;
        bool was=loading;loading=true;
        List<Gpu> U=Used();
        Action<ComboBox,string[],IEnumerable<Gpu>> fill=new Action<ComboBox,string[],IEnumerable<Gpu>>(delegate(ComboBox c,string[] first,IEnumerable<Gpu> devs)
        {
            string sel=Convert.ToString(c.SelectedItem);c.Items.Clear();
            foreach(string f in first) c.Items.Add(f);
            foreach(Gpu dv in devs) c.Items.Add(DevLabel(dv));
            int k=c.Items.IndexOf(sel);c.SelectedIndex=k>=0?k:0;
        });
        fill(cDraftDev,new string[]{ll.S("F4jaxrg=")},U);
        fill(cMmprojDev,new string[]{ll.S("GpfrxrEC"),ll.S("YLnp5DtC")},U);
        // The output box lists only local devices, after two fixed entries; this matches OutputLoc
        // calling DevPick with fixedItems 2.
        fill(cOutWhere,new string[]{ll.S("qqHYjJtC"),ll.S("cJbPjJtE")},U.Where(delegate(Gpu g){return !g.Remote;}));
        loading=was;
    }

    /// <summary>
    /// Maps a combo selection to an index in Used() by treating the text before the first space as
    /// the device id, so device entries must begin with the id followed by a space. It returns -1
    /// for a null box, a fixed entry, or an id that is no longer in use.
    /// </summary>
    int DevPick(ComboBox c,int fixedItems)
    {
        if(c==null||c.SelectedIndex<fixedItems) return -1;
        string id=Convert.ToString(c.SelectedItem).Split(' ')[0];
        List<Gpu> U=Used();
        for(int i=0;i<U.Count;i++) if(U[i].Id==id) return i;
        return -1;
    }

    /// <summary>
    /// The draft box has one fixed entry, so its device entries start at index 1.
    /// </summary>
    int DraftLoc() { return DevPick(cDraftDev,1); }

    /// <summary>
    /// The KV cache counts as in RAM when the second KV entry is chosen. A missing combo means it
    /// is not in RAM.
    /// </summary>
    bool KvInRam { get{ return cKvWhere!=null&&cKvWhere.SelectedIndex==1; } }

    // Lanes stack down the board and share its width.
    void LayoutLanes()
    {
        if(board==null) return;
        // Each lane takes its height plus an 8-pixel gap. When the total exceeds the board height,
        // room for the vertical scroll bar is reserved.
        int total=lanes.Sum(delegate(Lane l){return l.Height+8;});
        int y=0;
        int w=board.Width-(total>board.Height?SystemInformation.VerticalScrollBarWidth+4:2);
        // Top is offset by the current scroll value so lanes line up with the scrolled view. Width
        // never drops below 600, so a narrow board overflows horizontally.
        foreach(Lane l in lanes){ l.Left=0;l.Top=y-board.VerticalScroll.Value;l.Width=Math.Max(600,w);l.LayoutParts();y+=l.Height+8; }
    }

    /// <summary>
    /// Turns a slider move into a count delta for the lane's slot: a core slider moved from 5 to 8
    /// gives delta +3. It moves the layers through MoveLayers, then regenerates the plan from the
    /// counts, which discards any hand-edited order.
    /// </summary>
    void OnSlider(Lane ln,bool core)
    {
        if(model==null||Plan.Count==0) return;
        List<Gpu> U=Used();
        int r=U.Count;
        int dest=ln.Dest;
        int[] arr=core?cCnt:eCnt;
        int target=core?ln.SCore.Value:ln.SExp.Value;
        int delta=target-arr[dest];
        if(delta==0) return;
        // Linked cards: dragging one local card of this kind moves the others of that kind too.
        bool single=dest<r&&!U[dest].Remote&&U[dest].Kind==ll.S("VbXt");
        List<int> links=kLinkCards!=null&&kLinkCards.Checked&&single
            ?Enumerable.Range(0,r).Where(delegate(int i){return !U[i].Remote&&U[i].Kind==ll.S("VbXt");}).ToList()
            :new List<int>{dest};
        foreach(int s in links)
        {
            // Each linked card other than the dragged one is clamped between losing all its layers
            // and its slider Limit. For example, delta +3 on a card holding 4 with Limit 6 moves
            // only 2. Slots without a lane get no upper limit.
            int hi=s<lanes.Count?(core?lanes[s].SCore.Limit:lanes[s].SExp.Limit):int.MaxValue;
            // Passing links keeps linked cards from donating layers to each other.
            MoveLayers(arr,core,s,s==dest?delta:Math.Max(-arr[s],Math.Min(delta,hi-arr[s])),links);
        }
        customOrder=false;
        PlanFromCounts();
        RefreshAll();
    }

    // Moves delta layers into slot d, taking from the drive, then RAM, then the fullest
    // unlinked card; a negative delta sends layers to RAM as far as it has room, the rest to the drive.
    void MoveLayers(int[] arr,bool core,int d,int delta,List<int> linked)
    {
        List<Gpu> U=Used();
        int r=U.Count;
        int ram=r,dr=r+1;
        if(delta==0) return;
        if(delta>0)
        {
            // A donor is any other device slot that holds layers and is not linked. For expert
            // counts, remote devices are excluded from donating.
            Func<int,bool> donor=delegate(int i){return i!=d&&arr[i]>0&&(core||!U[i].Remote)&&!linked.Contains(i);};
            for(;delta>0;delta--)
            {
                // Each step moves one layer and picks the donor afresh: the drive first, then RAM,
                // then the fullest card, with ties going to the lower index. So cards holding 5
                // and 3 with delta 3 become 4 and 3, then 3 and 3, then 2 and 3.
                int from=d!=dr&&arr[dr]>0?dr:(d!=ram&&arr[ram]>0?ram:Enumerable.Range(0,r).Where(donor).OrderByDescending(delegate(int i){return arr[i];}).DefaultIfEmpty(-1).First());
                // With no donor left the loop stops, so the slot can end with fewer layers than
                // the slider asked for.
                if(from<0) break;
                arr[from]--;arr[d]++;
            }
        }
        else
        {
            int n=-delta;
            // The n layers leave slot d first. When d is RAM itself, toRam is 0 and all of them go
            // to the drive.
            arr[d]-=n;
            double G=1024.0*1024*1024;
            // average size of one layer, to see how many fit in free RAM
            List<LayerPlan> pool=core?Plan:Plan.Where(delegate(LayerPlan p){return p.Experts>0;}).ToList();
            // Average GB per layer: core plus KV for core counts, expert bytes for expert counts.
            // An empty pool counts as 1 GB.
            double bytes=pool.Count==0?1:pool.Average(delegate(LayerPlan p){return(core?p.Core+p.Kv:p.Experts)/G;});
            List<Tier> T=Tiers();
            double space=T[r].CapGB-T[r].UsedGB;
            // Example: 3 GB of free RAM with 1.4 GB layers fits floor(2.14) = 2, so of n = 5
            // layers, 2 go to RAM and 3 to the drive. The 0.001 floor prevents division by zero.
            int toRam=(d==ram)?0:Math.Max(0,Math.Min(n,(int)Math.Floor(space/Math.Max(0.001,bytes))));
            arr[ram]+=toRam;arr[dr]+=n-toRam;
        }
    }

    /// <summary>
    /// Sorts the numbers and collapses each consecutive run into its two ends, joined by the same
    /// text returned for empty input. For example, 0,1,2,5,7,8 gives three parts. A duplicate
    /// breaks a run and repeats the entry: 1,1,2 gives "1" and then the run 1 to 2.
    /// </summary>
    static string Ranges(IEnumerable<int> xs)
    {
        List<int> s=xs.OrderBy(delegate(int x){return x;}).ToList();
        if(s.Count==0) return ll.S("Pw==");
        List<string> parts=new List<string>();
        int a=s[0],b=s[0];
        foreach(int v in s.Skip(1))
        {
            if(v==b+1){ b=v; continue; }
            parts.Add(a==b?a.ToString():(a+ll.S("Pw==")+b));
            a=b=v;
        }
        parts.Add(a==b?a.ToString():(a+ll.S("Pw==")+b));
        return string.Join(ll.S("PsU="),parts.ToArray());
    }

    // One row per device, then RAM and the drive; also returns the rows as plain text.
    string WhereText(out List<string[]> rows)
    {
        rows=new List<string[]>();
        List<Gpu> U=Used();
        List<Tier> T=Tiers();
        double G=1024.0*1024*1024;
        int r=U.Count;
        int outLoc=OutputLoc();
        int draftLoc=DraftLoc();
        List<int> order=DevOrder();
        List<int> locs=new List<int>(order);
        locs.Add(-1);locs.Add(-2);
        foreach(int loc in locs)
        {
            // Tiers() is indexed by device slot, with RAM at r and the drive at r+1, while loc
            // uses Plan's codes -1 and -2.
            Tier t=loc>=0?T[loc]:(loc==-1?T[r]:T[r+1]);
            string name=loc>=0?(U[loc].Remote?(ll.S("WoDU+ztDJA==")+U[loc].Rig+ll.S("KMWY")+(U[loc].Kind==ll.S("UbXt")?ll.S("QKT1"):U[loc].Id+ll.S("MsU=")+ShortGpu(U[loc].Name))):ll.S("gYDDdJoA")+U[loc].Id+ll.S("MsU=")+ShortGpu(U[loc].Name)):(loc==-1?ll.S("RpeJ"):ll.S("eobr9ls="));
            var core=Plan.Where(delegate(LayerPlan p){return p.CoreAt==loc;}).Select(delegate(LayerPlan p){return p.Layer;});
            var exp=Plan.Where(delegate(LayerPlan p){return p.Experts>0&&p.ExpAt==loc;}).Select(delegate(LayerPlan p){return p.Layer;});
            // Sizes are in GB. KV comes from the tier rather than from the layer sums.
            double coreB=Plan.Where(delegate(LayerPlan p){return p.CoreAt==loc;}).Sum(delegate(LayerPlan p){return p.Core;})/G;
            double expB=Plan.Where(delegate(LayerPlan p){return p.Experts>0&&p.ExpAt==loc;}).Sum(delegate(LayerPlan p){return p.Experts;})/G;
            // Attach the non-repeating busy parts where they really live.
            List<string> extra=new List<string>();
            // The output part is listed on its device, or under RAM when OutputLoc is negative.
            // When model.NextN is above zero, a marker is appended.
            if(loc>=0&&loc==outLoc) extra.Add(ll.S("fZDM+ytFJLvLBDVR")+(model!=null&&model.NextN>0?ll.S("SFY="):string.Empty));
            if(loc==-1&&outLoc<0) extra.Add(ll.S("fZDM+ytFJLvLBDVR"));
            if(loc>=0&&loc==draftLoc) extra.Add(ll.S("SUE="));
            double v;
            // Vision part: on the picked device, in RAM, or else on the first local card.
            if(kVision!=null&&kVision.Checked&&File.Exists(visionPath))
            {
                int pick=DevPick(cMmprojDev,2);
                int first=Enumerable.Range(0,r).Where(delegate(int i){return !U[i].Remote;}).DefaultIfEmpty(-1).First();
                // The second fixed entry means RAM (-1), and a picked device comes next. Otherwise
                // it is the first local card, or -1 when no card is local, which lists it under
                // RAM.
                int where=cMmprojDev.SelectedIndex==1?-1:(pick>=0?pick:first);
                if(where==loc) extra.Add(ll.S("Ir76vcEZV7OVLDdWQ4vppHIO"));
            }
            if(loc==-1&&KvInRam) extra.Add(ll.S("KNv8mHBkW7G/"));
            // Embedding and big-table parts are shown only above 0.01 GB, which skips rounding
            // residue.
            if(t.Parts.TryGetValue(Cat.Embed,out v)&&v>0.01) extra.Add(ll.S("VoKD")+v.ToString(ll.S("IsuI"))+ll.S("MqL6"));
            if(t.Parts.TryGetValue(Cat.BigTable,out v)&&v>0.01) extra.Add(ll.S("VoKD")+v.ToString(ll.S("IsuI"))+ll.S("MqL6"));
            string cap=loc==-2?ll.S("Pw=="):t.CapGB.ToString(ll.S("IsuI"));
            // The drive has no capacity and reports only when used above 0.05 GB. Other rows
            // report over capacity once used exceeds cap by more than 0.05 GB, a near-empty state
            // below 0.05 GB, and a third state otherwise.
            string stat=loc==-2?(t.UsedGB>0.05?ll.S("fK3v+Z/iyUmJeTxCjJzMlQ=="):string.Empty):(t.UsedGB>t.CapGB+0.05?ll.S("3Iu88W3izJmJeTxCjJzMlQ=="):(t.UsedGB<0.05?ll.S("d4jI/yc="):ll.S("Xa4=")));
            // A null result from ActualFor is shown as the placeholder text. The second value is
            // appended only when it is above 0.01.
            double[] act=ActualFor(loc);
            string actual=act==null?ll.S("Pw=="):(act[0].ToString(ll.S("IsuI")) + (act[1]>0.01? ll.S("Ms6YwAgR") + act[1].ToString(ll.S("IsuI")) : string.Empty));
            // Nine cells per row, in the order of ShowWhere's grid columns. Cell 8 holds the state
            // text that ShowWhere uses for colouring.
            rows.Add(new string[]{name,Ranges(core),coreB.ToString(ll.S("IsuI")) + ll.S("Ms6Y") + t.KvGB.ToString(ll.S("IsuI")) + ll.S("Mq7u"),exp.Any()? (Ranges(exp) + ll.S("MsWQ") + expB.ToString(ll.S("IsuI")) + ll.S("MqL6og==")) :ll.S("Pw=="),extra.Count==0?ll.S("Pw=="):string.Join(ll.S("PsU="),extra.ToArray()),t.UsedGB.ToString(ll.S("IsuI")),cap,actual,stat});
        }
        StringBuilder sb=new StringBuilder();
        sb.AppendLine(ll.S("b4PL")+(model!=null?(ll.S("KMU=")+Path.GetFileName(model.Path)):string.Empty));
        // The plain-text copy puts a heading line first, then each row with its cells joined by a
        // fixed separator.
        foreach(string[] c in rows) sb.AppendLine(string.Join(ll.S("MsXEq34="),c));
        return sb.ToString();
    }

    /// <summary>
    /// Shows the WhereText table in a modal dialog with a copy button. With no model or an empty
    /// plan, it only posts a status message.
    /// </summary>
    void ShowWhere()
    {
        if(model==null||Plan.Count==0)
        {
            Status(ll.S("8YHU5XhehIvXDlPz"),null);
            return;
        }
        List<string[]> rows;
        string text=WhereText(out rows);
        using(Form f=new Form{Text=ll.S("y726iBBMW7PFAC5YzHQ="),ClientSize=new Size(1180,520),StartPosition=FormStartPosition.CenterParent,BackColor=Th.Bg,ForeColor=Th.Text,Font=new Font(ll.S("QYDf5DsRUZ4="),9.5f),ShowIcon=false})
        {
            Label info=new Label{Dock=DockStyle.Top,Height=66,Padding=new Padding(12,10,12,0),ForeColor=Th.Muted,UseMnemonic=false,
                Text=ll.S("TlciEljIeH16VBUKdFiGQ1BHUw==")};
            DataGridView grid=new DataGridView{Dock=DockStyle.Fill,BackgroundColor=Th.Card,BorderStyle=BorderStyle.None,
                RowHeadersVisible=false,AllowUserToAddRows=false,ReadOnly=true,AllowUserToResizeRows=false,
                AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,EnableHeadersVisualStyles=false,
                GridColor=Th.Border,SelectionMode=DataGridViewSelectionMode.FullRowSelect};
            grid.DefaultCellStyle.BackColor=Th.Card;grid.DefaultCellStyle.ForeColor=Th.Text;
            grid.DefaultCellStyle.SelectionBackColor=Th.Mix(Th.Card,Th.Accent,0.35);grid.DefaultCellStyle.SelectionForeColor=Th.Text;
            grid.DefaultCellStyle.WrapMode=DataGridViewTriState.True;
            grid.ColumnHeadersDefaultCellStyle.BackColor=Th.Bg;grid.ColumnHeadersDefaultCellStyle.ForeColor=Th.Text;
            grid.ColumnHeadersHeight=30;grid.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells;
            string[] cols=new string[]{ll.S("RY3d+Ts="),ll.S("XoTB7ixCJP/JEiJGheA="),ll.S("y5HX53FF"),ll.S("38j19YSF"),ll.S("3ZPVu7Ifjof/lQ=="),ll.S("QonZ5X52Rg=="),ll.S("QIrX5n52Rg=="),ll.S("y5/3j6tE"),string.Empty};
            // Fill weights give the nine columns their relative widths and must stay the same
            // length as cols and the row arrays.
            int[] fill=new int[]{22,11,10,14,16,7,7,11,7};
            for(int k=0;k<cols.Length;k++) grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=cols[k],FillWeight=fill[k]});
            foreach(string[] c in rows)
            {
                int ri=grid.Rows.Add(c);
                string state=c[8];
                // The state text chooses the cell colour. Any text that is not matched, including
                // empty text, gets the muted colour.
                grid.Rows[ri].Cells[8].Style.ForeColor=(state==ll.S("jILw8Q==")?Th.Bad:(state==ll.S("tJjox408Q2jk/Q==")?Th.Warn:(state==ll.S("Xa4=")?Th.Good:Th.Muted)));
            }
            Panel bar=new Panel{Dock=DockStyle.Bottom,Height=48,BackColor=Th.Bg};
            Button copy=new Button{Text=ll.S("yK/Q5nJDW5aVKSdfj4Q="),Left=12,Top=8,Width=140,Height=32,FlatStyle=FlatStyle.Flat,ForeColor=Th.Text};
            // What gets copied is the plain text built by WhereText, not the grid cells.
            copy.Click+=delegate(object s,EventArgs e){ Clipboard.SetText(text); };
            Button done=new Button{Text=ll.S("0Y3w5kJ9"),Left=1028,Top=8,Width=140,Height=32,FlatStyle=FlatStyle.Flat,BackColor=Th.Accent,ForeColor=Color.White};
            done.Click+=delegate(object s,EventArgs e){ f.Close(); };
            bar.Controls.Add(copy);bar.Controls.Add(done);
            // The Fill grid is added first so it ends up in front; the Top and Bottom controls
            // added later dock first, and the grid takes the space they leave.
            f.Controls.Add(grid);f.Controls.Add(info);f.Controls.Add(bar);
            f.ShowDialog(this);
        }
    }

    /// <summary>
    /// True only for an in-range index of a remote device. RAM, the drive and negative codes give
    /// false.
    /// </summary>
    public bool IsHelperLoc(int i) { List<Gpu> U=Used(); return i>=0&&i<U.Count&&U[i].Remote; }

    /// <summary>
    /// Rebuilds cCnt and eCnt from Plan. Device codes map to their own slot, -2 maps to drive slot
    /// r+1, and -1 or any other out-of-range code maps to RAM slot r. Experts are counted only for
    /// layers that have expert bytes. For example, with 2 devices, a layer at CoreAt -2 increments
    /// cCnt[3].
    /// </summary>
    void CountsFromPlan()
    {
        int r=Used().Count;
        cCnt=new int[r+2];eCnt=new int[r+2];
        Func<int,int> slot=delegate(int a)
        {
            return a>=0&&a<r?a:(a==-2?r+1:r);
        };
        foreach(LayerPlan p in Plan){ cCnt[slot(p.CoreAt)]++; if(p.Experts>0) eCnt[slot(p.ExpAt)]++; }
    }
}
