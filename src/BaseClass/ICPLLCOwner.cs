namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The owner of an SDK device: handed in by the extension that uses the device.
    /// </summary>
    public interface ICPLLCOwner
    {
    }
}
