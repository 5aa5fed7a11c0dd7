/*
 * Reads the tune and variant identifiers from the connected device's product info, reduces each to
 * a serial number, and then hands the product info to the main view so it loads the device's
 * details. For device type 200 it first builds a variance-check request from the device setup
 * data, a latest config key, a generated status block and per-class parameter lists. It sends that
 * request through CommunicationManagerWPF.CheckVariance and copies the result's mode, variance id,
 * flags and hardware build into newProductInfo. Every path that completes ends with
 * mainView.ProductInfo set and LoadConnectedDeviceDetails called with the same setup data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.IO.Ports;
using System.IO.Compression;

using Microsoft.Win32;
using System.Security;
using System.Runtime;
using System.Runtime.Serialization.Formatters.Binary;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;


using TuningLibrary.BL.Entities;
using TuningLibrary.SessionManager;
using DeviceManager.WPF.Controllers;
using DeviceManager.WPF.View;
using System.Windows.Controls.Primitives;
using DeviceManager.WPF.ViewModel;
using TuningLibrary.DataAccess;
using TuningLibrary.BL;
using System.Windows.Documents;
using System.ComponentModel;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Callers cannot await this method. It fills the newProductInfo field before the
        /// device's details load.
        /// </summary>
        private async void LoadData(byte[] deviceSetupData, Action onSuccess, string successMessage)
        {
            // The returned map is keyed by parameter name; a key that is absent leaves the
            // matching serial number on newProductInfo as it was.
            var parameterValue = await this.mainView.GetProductInfo(newProductInfo);

            if (parameterValue.Keys.Contains("TuneFile"))
            {
                // A value of 255 or less becomes its decimal text, so 42 gives "42"; a larger
                // value has the bytes from BitConverter.GetBytes read as UTF-16 characters, with
                // trailing zero characters removed.
                string tuneFile = parameterValue["TuneFile"] > 255 ? System.Text.Encoding.Unicode.GetString(BitConverter.GetBytes(parameterValue["TuneFile"])).TrimEnd('\0') : parameterValue["TuneFile"].ToString();
                // Only the text after the last dash is kept, so "A-B-7" gives "7" and text with no
                // dash is kept whole; text ending in a dash gives an empty serial.
                newProductInfo.TuneSerialNumber = tuneFile.Contains("-") ? tuneFile.Split('-').LastOrDefault() : tuneFile;
            }

            if (parameterValue.Keys.Contains("VariantFile"))
            {
                string variantFile = parameterValue["VariantFile"] > 255 ? System.Text.Encoding.Unicode.GetString(BitConverter.GetBytes(parameterValue["VariantFile"])).TrimEnd('\0') : parameterValue["VariantFile"].ToString();
                newProductInfo.VariantSerialNumber = variantFile.Contains("-") ? variantFile.Split('-').LastOrDefault() : variantFile;
            }

            // Other device types skip the variance check entirely and go straight to loading
            // details.
            if (newProductInfo.DeviceType == 200)
            {
                VarianceCheckType varianceCheckType = new VarianceCheckType();
                ApiUtilities ap = new ApiUtilities();
                varianceCheckType.VarianceKey = await ap.GetETXLatestConfigID();

                varianceCheckType.DeviceSetupData = deviceSetupData;
                // The key and setup data are set before this call because the whole request object
                // is passed in; the empty callback discards any response.
                varianceCheckType.DeviceStatusData = await DeviceController.CreateETXDeviceStatus(varianceCheckType, (response) => { });

                List<List<DeviceConfigETXType>> classMapList = await ClassMapping.GetDeviceConfigClassMapList(varianceCheckType.DeviceSetupData);
                // Each inner config list maps to one parameter list, in the same order.
                List<List<ParameterValue>> pList = classMapList.Select(LINQtoENTITY.SetParameterValueListData).ToList();
                varianceCheckType.ParameterSetList = pList;

                var variance = await CommunicationManagerWPF.CheckVariance(varianceCheckType);

                newProductInfo.DeviceMode = variance.DeviceMode;
                newProductInfo.DeviceVarianceId = variance.DeviceVarianceId;
                newProductInfo.IsVarianceChanged = variance.IsVarianceChanged;
                newProductInfo.IsConflictSolved = variance.IsConflictSolved;
                newProductInfo.CalculatedHardwareReleaseID = variance.HardwareBuild;
                
                // When the variance is unchanged, any open connection form is left as it is.
                if (!variance.IsVarianceChanged)
                {
                    this.mainView.ProductInfo = newProductInfo;
                    this.mainView.LoadConnectedDeviceDetails(deviceSetupData);
                    return;
                }

                if (variance.IsVarianceChanged)
                {
                    // A changed variance loads the details whether or not its conflict is solved.
                    // The form is closed and cleared before details load, so a later check finds
                    // it null and does not close it twice.
                    if (this.mainView.ConnectionForm != null)
                    {
                        this.mainView.ConnectionForm.Close();
                        this.mainView.ConnectionForm = null;
                    }
                    this.mainView.ProductInfo = newProductInfo;
                    this.mainView.LoadConnectedDeviceDetails(deviceSetupData);
                }
            }
            else
            {
                this.mainView.ProductInfo = newProductInfo;
                this.mainView.LoadConnectedDeviceDetails(deviceSetupData);
            }
        }
    }
}
