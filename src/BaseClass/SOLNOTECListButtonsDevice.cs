namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device shown as a list of buttons.
    /// </summary>
    public class SOLNOTECListButtonsDevice
    {
        public string Name { get; set; } = string.Empty;
    }
}
