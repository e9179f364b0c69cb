/*
 * Specializes the button-list device so its list is an interlock list, logging list creation and
 * mode changes and forwarding Current and setMode to that list.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Extension;
using SOLNOTEC.SDK.Extension;
using System;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        protected override CPLLCSDKExtensionUIButtonList newList(String item, int number)
        {
            onConsole?.Invoke($"new CPLLCSDKExtensionUIListInterlock on {device.Name} [{item}] [{number}]"); 
            return new CPLLCSDKExtensionUIListInterlock(device, device.coverType, 100, item, number);
        }

        /// <summary>
        /// Yields an empty string when _list is null or another list type; setMode below then only
        /// logs and changes nothing.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
        public void setMode(string mode)
        {
            onConsole?.Invoke($"setMode on {device.Name} [{mode}]");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
