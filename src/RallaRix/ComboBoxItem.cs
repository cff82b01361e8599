namespace RallaRix
{
    // An entry of the ECU list: an ECU, or the header of a group of ECUs.
    public class ComboBoxItem
    {
        private readonly bool disabled;

        public ComboBoxItem(string text, ECUHelper.ECUType value, int family, bool disabled, string description, ComboBoxItem parent)
        {
            Text = text;
            Value = value;
            this.disabled = disabled;
            Parent = parent;
        }

        public string Text { get; }

        public object Value { get; }

        public ComboBoxItem Parent { get; }

        public bool GroupItem { get; set; }

        public bool IsSelectable => !GroupItem && !disabled;

        public override string ToString()
        {
            return Text;
        }
    }
}
