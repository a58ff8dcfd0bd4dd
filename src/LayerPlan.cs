// One layer of the plan: its sizes in bytes and where its core and experts go (>=0 device, -1 RAM, -2 drive).
class LayerPlan
{
    public int Layer, CoreAt, ExpAt;
    public int Split = -1;      // expert split for this layer; -1 follows the card's choice
    public long Core, Experts, Kv, CoreBase, ExpAll, ExpDown, Kept;
}
