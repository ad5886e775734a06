/*
 * Tests the weigh-station helper's bin adjustment, receiving and transfer completion on kiosks
 * built by the test's Kiosk type. Each kiosk is started with a factory that builds a WeighStation
 * from its crib, hardware interface and helper, together with the screen the operation needs. Each
 * test sets scale loads through the port and sets Answer where a prompt is expected, then calls
 * the helper. It then checks the return value, the unit weight and last weight held in the kiosk
 * and CribMaster bin tables, the messages shown and the bins reported through Received. Each test
 * uses its own crib number, 31 to 35, so the bins it saves never share a name with another test's.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Controls;
using ValviVik.ATR.Controls.Screens;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using ValviVik.CribMaster.BOL.Managers;
using ValviVik.CribMaster.BOL.Managers.Receiving;
using ValviVik.CribMaster.Data.Util;
using WeighStationMachine;
using Xunit;

namespace Tests
{
    public class CalibrateAndReceiveTests
    {
        [Fact]
        public void AdjustSetsTheUnitWeightFromTheReading()
        {
            // A load of 30 adjusted to a count of 10 gives a unit weight of 30 / 10 = 3, expected
            // in both tables, and 30 is kept as the kiosk bin's last weight.
            var kiosk = new Kiosk("31-A01").Start((c, hw, h) => new WeighStation(c, hw, h), new AdjustCountScreen());
            kiosk.Port.SetLoad("31-A01", 30);

            Assert.True(kiosk.Helper.Adjust("31-A01", 10));
            Assert.Equal(3m, Kiosk.KioskBin("31-A01").UnitWeight);
            Assert.Equal(3m, Kiosk.CribMasterBin("31-A01").UnitWeight);
            Assert.Equal(30m, Kiosk.KioskBin("31-A01").LastTransWeight);
            Assert.StartsWith("Bin 31-A01 adjusted successfully", kiosk.Messages.Last());
        }

        [Fact]
        public void AdjustToZeroZeroesTheScaleOnlyWhenTheEmployeeAgrees()
        {
            var kiosk = new Kiosk("32-A01").Start((c, hw, h) => new WeighStation(c, hw, h), new AdjustCountScreen());
            // With Cancel as the answer, zeroing is refused: Adjust returns false, the failure
            // message is the last one shown, and the uncached reading stays at 20.
            kiosk.Answer = DialogResult.Cancel;
            Assert.False(kiosk.Helper.Adjust("32-A01", 0));
            Assert.Equal("Unable to zero bin 32-A01. Please try again.", kiosk.Messages.Last());
            Assert.Equal(20, kiosk.Scales.GetWeight("32-A01", false));

            // With OK as the answer, the same call succeeds, the fresh reading drops to 0 and the
            // kiosk bin's last weight follows it to 0.
            kiosk.Answer = DialogResult.OK;
            Assert.True(kiosk.Helper.Adjust("32-A01", 0));
            Assert.Equal("Bin 32-A01 zeroed successfully.", kiosk.Messages.Last());
            Assert.Equal(0, kiosk.Scales.GetWeight("32-A01", false));
            Assert.Equal(0m, Kiosk.KioskBin("32-A01").LastTransWeight);
        }

        [Fact]
        public void AdjustRefusesNoWeightAndTooSmallAUnitWeight()
        {
            var kiosk = new Kiosk("33-A01", "33-A02").Start((c, hw, h) => new WeighStation(c, hw, h), new AdjustCountScreen());
            // A zero reading gives no weight to spread over 5 items, so the adjustment fails and
            // CribMaster keeps the bin's starting unit weight of 2.
            kiosk.Port.SetLoad("33-A01", 0);
            Assert.False(kiosk.Helper.Adjust("33-A01", 5));
            Assert.Equal(2m, Kiosk.CribMasterBin("33-A01").UnitWeight);
            Assert.Equal("Unable to adjust bin 33-A01. Please try again.", kiosk.Messages.Last());

            // 0.001 spread over 100 items is a unit weight of 0.00001, which is expected to be
            // rejected as too small. The expected message embeds that quotient as double formats
            // it by default.
            kiosk.Port.SetLoad("33-A02", 0.001);
            Assert.False(kiosk.Helper.Adjust("33-A02", 100));
            Assert.Equal(string.Format("Unable to set unit weight on cribbin 33-A02. Unit weight of {0} is too small. Please try again.", 0.001 / 100),
                kiosk.Messages.Last());
            Assert.Equal(2m, Kiosk.CribMasterBin("33-A02").UnitWeight);
        }

        [Fact]
        public void ReceivingIntoAnEmptyBinRecalculatesItsUnitWeightWhenAsked()
        {
            var screen = new ReceiveScreen();
            screen.POList.Add(new ReceiveOneItem { CribBin = "34-A01", RecdQuantity = 5 });
            // This second line keeps a received quantity of 0, and the assertions expect 34-A02 to
            // be left out of the Received reports.
            screen.POList.Add(new ReceiveOneItem { CribBin = "34-A02" });
            var kiosk = new Kiosk("34-A01", "34-A02");
            // The CribMaster bin is emptied and copied down to the kiosk table before Start, so
            // 34-A01 counts as an empty bin when items are received into it.
            var empty = Kiosk.CribMasterBin("34-A01");
            empty.BinQuantity = 0;
            empty.Save();
            DataDownloader.GetStations();
            kiosk.Start((c, hw, h) => new WeighStation(c, hw, h), screen);
            var received = new List<string>();
            kiosk.Helper.Received += (cribBin, success) => received.Add(cribBin + " " + success);
            kiosk.Answer = DialogResult.Yes;
            // 15 on the scale for 5 received items gives a recalculated unit weight of 15 / 5 = 3,
            // once the recalculation prompt is answered Yes.
            kiosk.Port.SetLoad("34-A01", 15);

            kiosk.Helper.Receive(new List<string> { "34-A01", "34-A02" }, ReceiveModes.Receive);

            Assert.Equal(new[] { "34-A01 True" }, received);
            Assert.Equal("5 items were received into bin 34-A01. Recalculate its unit weight?", kiosk.Messages[0]);
            Assert.Equal(3m, Kiosk.CribMasterBin("34-A01").UnitWeight);
            // A null bin list must not add another Received report.
            kiosk.Helper.Receive(null, ReceiveModes.Receive);
            Assert.Single(received);
        }

        [Fact]
        public void CompletingTransfersReportsWhichBinsGotTheirQuantity()
        {
            // Saves transfers 3501 and 3502 into bins 35-A01 and 35-A02, each for 4 items and
            // still Initiated, so the screen built below loads both.
            foreach (var id in new[] { 1, 2 })
                new TransferRequest { Id = 3500 + id, CribBinTo = "35-A0" + id, Quantity = 4, TransferStatus = TransferStatus.Initiated }.Save();
            var kiosk = new Kiosk("35-A01", "35-A02").Start((c, hw, h) => new WeighStation(c, hw, h), new InitialScreen());
            var screen = new CompleteTransfersScreen();
            UIController.Global.ActiveScreen = screen;
            // Only 35-A01 gets a transferred quantity, so it alone is expected to be reported as a
            // success. 35-A02 is reported as failing, and no message is shown for either bin.
            screen.GetTransfers().Single(t => t.CribBinTo == "35-A01").TsfQuantity = 4;
            var received = new List<string>();
            kiosk.Helper.Received += (cribBin, success) => received.Add(cribBin + " " + success);

            kiosk.Helper.Receive(new List<string> { "35-A01", "35-A02" }, ReceiveModes.CompleteTransfer);

            Assert.Equal(new[] { "35-A01 True", "35-A02 False" }, received);
            Assert.Empty(kiosk.Messages);
        }
    }
}
