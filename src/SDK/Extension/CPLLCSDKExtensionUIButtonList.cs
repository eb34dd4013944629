/*
 * The button lists that an SDK device shows for its owner: a plain list, and an interlock list
 * where one mode at a time is the current one.
 */
namespace SOLNOTEC.SDK.Extension
{
    using SOLNOTEC.BaseClass;

    public class CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, int coverType, int size, string item, int number)
        {
        }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        string current_ = string.Empty;
        public string Current { get => current_; private set => current_ = value; }

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, int coverType, int size, string item, int number)
            : base(owner, coverType, size, item, number)
        {
        }

        public void setMode(string mode)
        {
            Current = mode ?? string.Empty;
        }
    }
}
