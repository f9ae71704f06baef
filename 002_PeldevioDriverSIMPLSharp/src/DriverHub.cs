/*
 * Holds one shared PeldevioDriver and exposes its room and source limits. AddDriver stores the
 * first driver given and marks it registered; each later call prints a console error, marks that
 * driver unregistered and throws. The getters read the stored driver, so a registration must come
 * first.
 */
namespace PeldevioDriverSIMPLSharp
{
    public static class DriverHub
    {
        /// <summary>
        /// PeldevioDriver module variable
        /// </summary>
        public static PeldevioDriver DriverModule;

        /// <summary>
        /// Adds driver to hub
        /// </summary>
        /// <param name="driver">driver</param>
        /// <exception cref="DriverAlreadyRegisteredException"></exception>
        public static void AddDriver(PeldevioDriver driver)
        {
            if (DriverModule == null)
            {
                DriverModule = driver;
                DriverModule.Registered = true;
            }
            else
            {
                Crestron.SimplSharp.CrestronConsole.PrintLine("[PeldevioDriver] ERROR: Driver module already registered in system");
                // The rejected driver is flagged before the throw, so a caller catching the
                // exception still sees its state.
                driver.Registered = false;
                throw new DriverAlreadyRegisteredException();
            }
        }

        public static int GetMaxRooms()
        {
            return DriverModule.MaxRooms;
        }

        public static int GetMaxSources()
        {
            return DriverModule.MaxSources;
        }
    }
}
