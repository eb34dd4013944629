/*
 * A list-buttons device of an owner. The list itself is made by newList, which a derived device
 * overrides to use another kind of list.
 */
namespace SOLNOTEC.SDK.Device
{
    using System;
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.SDK.Extension;

    /// <summary>
    /// Settings kept for each list-buttons device; a fresh object has coverType 0.
    /// </summary>
    public class CPLLCSDKDeviceSettings
    {
        public int coverType;
    }

    public class CPLLCSDKDeviceButtonList
    {
        public Action<string>? onConsole;
        protected CPLLCSDKExtensionUIButtonList _list;
        readonly ICPLLCOwner owner_;
        readonly SOLNOTECListButtonsDevice device_;
        /// <summary>
        /// Field initializers run before the constructor body, so settings_ already exists when the
        /// constructor calls newList.
        /// </summary>
        readonly CPLLCSDKDeviceSettings settings_ = new CPLLCSDKDeviceSettings();

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            owner_ = owner;
            device_ = device;
            // newList is a virtual call made from the constructor: owner_ is set just above, but
            // an override in a derived class runs before that class's own constructor body.
            _list = newList(item, number);
        }
        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            // The list gets size 100 and the coverType of the settings, which is still 0 at this
            // point.
            return new CPLLCSDKExtensionUIButtonList(OwnerToDevice(), GetSettings().coverType, 100, item, number);
        }
        public SOLNOTECListButtonsDevice GetDevice() { return device_; }
        public ICPLLCOwner OwnerToDevice() { return owner_; }
        public CPLLCSDKDeviceSettings GetSettings() { return settings_; }
    }
}
