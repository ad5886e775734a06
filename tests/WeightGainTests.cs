/*
 * Checks what the weigh station logs or shows when weight is added, a kit is returned, or a scale
 * reading is out of range. Each test loads the simulated scales and then either ends the issue or
 * reads a weight. It then checks the messages the kiosk captured and the event log entries.
 * Per-crib settings and the active screen decide whether anything is recorded or shown.
 */
using ValviVik.ATR.BOL;
using ValviVik.ATR.Controls;
using ValviVik.ATR.Controls.Screens;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using ValviVik.CribMaster.BLLib;
using Xunit;

namespace Tests
{
    public class WeightGainTests
    {
        [Fact]
        public void GainsAreRecordedUnlessTheRestockEmployeeMadeThem()
        {
            var settings = Kiosk.Settings(21, typeof(WeighStation));
            settings.RecordWeightGains = true;
            settings.RestockEmployeeId = "STOCKER";
            var kiosk = new Kiosk("21-A01").Start((c, hw, h) => new WeighStation(c, hw, h), new InitialScreen());

            // A rise from 20 to 24 by EMP01 is logged with the figure 4.
            kiosk.Port.SetLoad("21-A01", 24);
            kiosk.Machine.OnEndIssue();
            Assert.Contains("Advisory WEIGHSTATION EMP01: Employee EMP01 added 4 to 21-A01", EventLogger.Entries);

            // The same kind of rise by the restock employee is not logged.
            ATRLiteManager.Global.CurrentEmployee = "STOCKER";
            kiosk.Port.SetLoad("21-A01", 28);
            kiosk.Machine.OnEndIssue();
            Assert.DoesNotContain(EventLogger.Entries, e => e.Contains("Employee STOCKER added"));
        }

        [Fact]
        public void AnIncompleteReturnedKitWarnsTheEmployee()
        {
            var kiosk = new Kiosk("22-K01", "22-K02");
            // Both kit bins start empty before Start.
            kiosk.Port.SetLoad("22-K01", 0);
            kiosk.Port.SetLoad("22-K02", 0);
            kiosk.Start((c, hw, h) => new WeighStation(c, hw, h), new InitialScreen());

            // 1.5 is less than one unit weight of 2, while 22-K02 gets exactly 2. Only 22-K01 is
            // reported.
            kiosk.Port.SetLoad("22-K01", 1.5);
            kiosk.Port.SetLoad("22-K02", 2);
            kiosk.Machine.OnEndIssue();

            Assert.Equal(new[] { "Kit returned incomplete to bin 22-K01" }, kiosk.Messages);
            Assert.Contains("Advisory WEIGHSTATION 22: Employee EMP01 returned an incomplete kit to station 22-K01", EventLogger.Entries);
        }

        [Fact]
        public void OverCapacityAndBelowZeroAreLoggedAndShownOutsideTheIssueScreens()
        {
            var kiosk = new Kiosk("23-A01", "23-A02").Start((c, hw, h) => new WeighStation(c, hw, h), new AdjustCountScreen());
            kiosk.Port.SetLoad("23-A01", 150);
            kiosk.Scales.GetWeight("23-A01", false);
            // Zeroing with 20 on the scale makes a later load of 15 read as -5.
            kiosk.Port.Zero("23-A02");
            kiosk.Port.SetLoad("23-A02", 15);
            kiosk.Scales.GetWeight("23-A02", false);
            // 150 is over the capacity of 100. Outside the issue screens, both readings are shown
            // and logged.
            Assert.Equal(new[] { "Crib 23 Scale 23-A01 Over Capacity - Weight 150", "Crib 23 Scale 23-A02 Below Zero - Weight -5" }, kiosk.Messages);
            Assert.Contains("Advisory WEIGHSTATION 23: Crib 23 Scale 23-A02 Below Zero - Weight -5", EventLogger.Entries);

            UIController.Global.ActiveScreen = new IssueScreen();
            kiosk.Port.SetLoad("23-A01", 160);
            kiosk.Scales.GetWeight("23-A01", false);
            // On the issue screen the new over-capacity reading is logged but not shown, so the
            // count stays at 2.
            Assert.Equal(2, kiosk.Messages.Count);
            Assert.Contains("Advisory WEIGHSTATION 23: Crib 23 Scale 23-A01 Over Capacity - Weight 160", EventLogger.Entries);
        }
    }
}
