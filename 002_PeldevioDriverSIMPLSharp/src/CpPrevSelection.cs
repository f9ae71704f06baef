/*
 * Holds two room UDN strings for one control point's selection, the selected room and the selected
 * listening room, both set by its constructor.
 */
namespace PeldevioDriverSIMPLSharp
{
    public partial class PeldevioDriver
    {
        public class CpPrevSelection
        {
            public string selectedRoomUdn;
            public string selectedListeningRoomUdn;

            public CpPrevSelection(string selectedRoomUdn, string selectedListeningRoomUdn)
            {
                this.selectedRoomUdn = selectedRoomUdn;
                this.selectedListeningRoomUdn = selectedListeningRoomUdn;
            }
        }
    }
}
