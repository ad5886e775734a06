/*
 * Test fixture that sets up the data, scales, employee and UI hooks a weigh-station machine needs
 * before it runs. The constructor saves bins and loads scales and resets the globals that tests
 * change. Start then builds the machine for the crib of the first bin and initializes the helper.
 * The static accessors read bins from the two stores and crib settings. Because the state is
 * global and shared, the assembly attribute runs the tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Controls;
using ValviVik.ATR.Hardware.Hardware;
using ValviVik.ATR.MachineManagement;
using ValviVik.ATR.MachineManagement.Hardware;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using ValviVik.CribMaster.BLLib;
using WeighStationMachine;
using WeighStationUtilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// What the ATR kiosk does before the helper runs: bins on CribMaster (10 items
    /// of unit weight 2 each) downloaded to the kiosk, a scale of capacity 100 under
    /// each, loaded to match, an employee logged in, and the employee's answers.
    /// </summary>
    internal class Kiosk
    {
        /// <summary>
        /// Simulated scales. Tests change loads here, and the machine reads them through the
        /// interface built in Start.
        /// </summary>
        public readonly ScalePort Port = new ScalePort();
        public readonly WeighStationHelper Helper = new WeighStationHelper();
        /// <summary>
        /// Text of every message the machine shows through UIController.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Issue records for this kiosk's bins, collected at each end of passive issue.
        /// </summary>
        public readonly List<PassiveIssueObject> Issued = new List<PassiveIssueObject>();
        /// <summary>
        /// Value returned to each message box the machine shows.
        /// </summary>
        public DialogResult Answer = DialogResult.OK;
        /// <summary>
        /// Set only by Start, so Machine and Scales are null before Start is called.
        /// </summary>
        public WeighStation Machine;

        public Kiosk(params string[] bins)
        {
            foreach (var bin in bins)
            {
                new ValviVik.CribMaster.Data.STATION { CribBin = bin, Item = "ITEM" + bin, BinQuantity = 10, UnitWeight = 2m }.Save();
                // Every scale is named after the first bin, has capacity 100, and its position is
                // the number of bins already on the port.
                Port.AddScale(bin, "S" + bins[0], Port.CribBins.Count(), 100);
                // 20 is the 10 items at unit weight 2, so scale and stock agree at the start.
                Port.SetLoad(bin, 20);
            }
            // Copies the CribMaster bins just saved into the kiosk's own store.
            DataDownloader.GetStations();
            // These globals are reset for every kiosk, because earlier tests leave them changed.
            ATRLiteManager.Connected = true;
            ATRLiteManager.DefaultEmployee = null;
            ATRLiteManager.Global.CurrentEmployee = "EMP01";
            UIController.Global.CurrentState = UIController.States.Normal;
            UIController.Global.ShowMessage = (message, caption, buttons, warning) =>
            {
                Messages.Add(message);
                return Answer;
            };
            GlobalSettingsCache.Set("Options", "ReasonCode_ADJUST", false);
            GlobalSettingsCache.Set("Options", "ReasonCode_TransferAdjust_Def", string.Empty);
            // The event is static and earlier kiosks stay subscribed, so each kiosk keeps only its
            // own bins.
            PassiveIssueManager.EndPassiveIssue += manager => Issued.AddRange(manager.Issued.Where(i => bins.Contains(i.CribBin)));
        }

        public Kiosk Start(Func<int, object, IWeighStationHelper, WeighStation> create, Control screen)
        {
            // The crib number comes from the first bin. Settings(n, …) and the startup log entries
            // refer to this crib.
            var crib = ValviVik.CribMaster.Data.Util.Utilities.CribOf(Port.CribBins.First());
            Machine = create(crib, new WeighStationMachineInterface(Port), Helper);
            // The screen is in place before Initialize runs.
            UIController.Global.ActiveScreen = screen;
            Helper.Initialize();
            return this;
        }

        public WeighStationMachineInterface Scales
        {
            get { return (WeighStationMachineInterface)Machine.HardwareInterface; }
        }

        public static WeighStationMachine.Properties.Settings Settings(int crib, Type machineType)
        {
            // Per-crib, per-machine-type settings. Tests change them before Start.
            return (WeighStationMachine.Properties.Settings)WeighStationMachine.Properties.Settings.Default.GetCribSettings(crib, machineType);
        }

        public static ValviVik.ATR.Data.STATION KioskBin(string cribBin)
        {
            // Reads the kiosk's local copy of the bin, which is a different record from the
            // CribMaster bin below.
            return ValviVik.ATR.Data.STATION.Get(cribBin);
        }

        public static ValviVik.CribMaster.Data.STATION CribMasterBin(string cribBin)
        {
            return ValviVik.CribMaster.Data.STATION.Get(cribBin);
        }
    }
}
