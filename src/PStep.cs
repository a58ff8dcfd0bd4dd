// One step of the pool's step-by-step guide: its text, whether it is done, and the button that does it.
using System;

class PStep { public string Text = string.Empty, Button = string.Empty, Hint = string.Empty; public bool Done; public Action Do; }
