using System.Runtime.InteropServices;

namespace UlaaUpdateAssistant
{
    // COM interface of the updater service's UpdaterCom class, called by the browser.
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IUpdaterCom
    {
        bool RenameUlaaExecutables();

        bool RestartUpdaterService();
    }
}
