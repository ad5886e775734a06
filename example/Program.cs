// Does the ATR kiosk's part: puts two bins of crib 1 on CribMaster, downloads
// them, loads their scales, joins a WeighStationHelper to a WeighStation and
// books the new loads given as arguments (cribBin=weight) at the end of issue.
using System;
using System.Globalization;
using log4net.Config;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Controls;
using ValviVik.ATR.Controls.Screens;
using ValviVik.ATR.Hardware.Hardware;
using ValviVik.ATR.MachineManagement.Hardware;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using WeighStationUtilities;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Bins that Print reports; they match the CribBin values saved below, so STATION.Get finds
        /// a row for each.
        /// </summary>
        private static readonly string[] _bins = { "1-A01", "1-A02" };

        public static void Main(string[] args)
        {
            BasicConfigurator.Configure();
            // Save stores a copy of the row in the stub's in-memory table, so later changes to
            // this object are not seen by Get.
            new ValviVik.CribMaster.Data.STATION { CribBin = "1-A01", Item = "DRILL-6MM", BinQuantity = 10, UnitWeight = 2m }.Save();
            new ValviVik.CribMaster.Data.STATION { CribBin = "1-A02", Item = "TAP-M8", BinQuantity = 4, UnitWeight = 5m }.Save();
            DataDownloader.GetStations();
            ATRLiteManager.Connected = true;
            ATRLiteManager.Global.CurrentEmployee = "EMP01";

            var port = new ScalePort();
            port.AddScale("1-A01", "S1", 0, 100);
            port.AddScale("1-A02", "S1", 1, 100);
            port.SetLoad("1-A01", 20);
            port.SetLoad("1-A02", 20);
            var helper = new WeighStationHelper();
            // The WeighStation is not kept in a variable; the rest of Main works only through
            // helper and port.
            new WeighStation(1, new WeighStationMachineInterface(port), helper);
            UIController.Global.ActiveScreen = new InitialScreen();
            helper.Initialize();
            Print("before");

            foreach (var arg in args)
            {
                // An argument such as 1-A01=12.5 splits into the bin and "12.5", which is parsed
                // with the invariant culture so the decimal point is always a dot; an argument
                // without '=' throws IndexOutOfRangeException.
                var load = arg.Split('=');
                port.SetLoad(load[0], double.Parse(load[1], CultureInfo.InvariantCulture));
            }
            // The port's loads are changed before this call, so OnEndIssue sees the new weights;
            // with no arguments both scales still read 20.
            helper.Machine.OnEndIssue();
            Print("after");
        }

        private static void Print(string when)
        {
            foreach (var cribBin in _bins)
            {
                // Get returns a fresh copy of whatever Save last stored for the bin.
                var station = ValviVik.CribMaster.Data.STATION.Get(cribBin);
                Console.WriteLine("{0} {1}: {2} on CribMaster", when, cribBin, station.BinQuantity);
            }
        }
    }
}
