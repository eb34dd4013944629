/*
 * Swaps the base button list for an interlock list through the newList override, then reads and
 * drives it via _list; Current and setMode cast _list back to that type, so they fall back quietly
 * otherwise.
 */
namespace SOLNOTEC.SDK.Device
{
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.SDK.Extension;
    using SOLNOTEC.SDK.Prompt;
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, 
            SOLNOTECListButtonsDevice device, string item, int number = 10)
                : base(owner, device, item, number)
        {
        }
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(Cipp.Translate(1021155062),
                GetDevice().Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(OwnerToDevice(), GetSettings().coverType, 100, item, number);
        }
        public string Current
        {
            get
            {
                // Yields an empty string when _list is null, is not an interlock list, or has no
                // current value.
                return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }
        /// <summary>
        /// The log line is written even when the cast below fails and the mode is never applied.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke(Cipp.Translate(1021154991) + GetDevice().Name +
                Cipp.Translate(1021119823) + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
