using System;
using System.Threading.Tasks;
using TuningLibrary.BL;
using TuningLibrary.Common;

namespace DeviceManager.WPF.Controllers
{
    /// <summary>
    /// Reads the connected device's status for the portal's checks.
    /// </summary>
    public static class DeviceController
    {
        /// <summary>
        /// Reads the ECU status through the main window's connection and hands it to response;
        /// null when the device does not answer.
        /// </summary>
        public static Task<ECUStatus> CreateETXDeviceStatus(VarianceCheckType varianceCheckType, Action<ECUStatus> response)
        {
            var connection = ((MainWindow)System.Windows.Application.Current.MainWindow).connectionFactory;
            return Task.Run(() =>
            {
                var status = new ECUStatus();
                if (connection == null || !connection.ReadHardware(out status.EeziRider.DW, out status.ELX.DW, out status.EliuOk, out status.Hardware))
                {
                    status = null;
                }
                response(status);
                return status;
            });
        }
    }
}
