/*
 * Drives the weigh-station end-of-issue step against simulated scales. Each test builds a Kiosk,
 * changes scale loads, and calls OnEndIssue, then checks CribMaster bins, kiosk bins, the issue
 * records and the event log. Loads are in weight units and each item weighs 2, so a bin loaded
 * with 20 holds 10 items. The outcome depends on the machine class, the active screen, per-crib
 * settings and global options. Every test uses its own crib number in the bin names, so saved
 * bins, crib settings and transfer requests from one test don't meet those of another.
 */
using System.Linq;
using System.Threading;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Controls;
using ValviVik.ATR.Controls.Screens;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using ValviVik.CribMaster.BLLib;
using ValviVik.CribMaster.BOL.Managers.Receiving;
using Xunit;

namespace Tests
{
    public class EndIssueTests
    {
        [Fact]
        public void CabinetBooksItemsTakenAndPutBackOnTheInitialScreen()
        {
            // The entry checked next is logged while Start runs, before any load changes.
            var kiosk = new Kiosk("11-A01", "11-A02").Start((c, hw, h) => new WeighStation(c, hw, h), new InitialScreen());
            Assert.Contains("Detail WEIGHSTATION 11: 2 WeighStation transactions processed on startup", EventLogger.Entries);

            // 14 is 7 items, so 3 were taken; 24 is 12 items, so 2 were put back.
            kiosk.Port.SetLoad("11-A01", 14);
            kiosk.Port.SetLoad("11-A02", 24);
            kiosk.Machine.OnEndIssue();

            Assert.Equal(7, Kiosk.CribMasterBin("11-A01").BinQuantity);
            Assert.Equal(7, Kiosk.KioskBin("11-A01").BinQuantity);
            Assert.Equal(12, Kiosk.CribMasterBin("11-A02").BinQuantity);
            Assert.Equal(14m, Kiosk.KioskBin("11-A01").LastTransWeight);
            Assert.Equal(24m, Kiosk.KioskBin("11-A02").LastTransWeight);
        }

        [Fact]
        public void CabinetBooksNothingWhileTheDoorIsOpenAndEverythingWithCreateTransOnAllWeightChange()
        {
            // The door is opened after Start, so startup sees it closed.
            var kiosk = new Kiosk("12-A01", "12-A02").Start((c, hw, h) => new WeighStation(c, hw, h), new AdjustCountScreen());
            kiosk.Port.DoorOpen = true;
            kiosk.Port.SetLoad("12-A01", 14);
            kiosk.Machine.OnEndIssue();
            // With the door open, the load of 14 on 12-A01 leaves CribMaster at its starting 10.
            Assert.Equal(10, Kiosk.CribMasterBin("12-A01").BinQuantity);

            kiosk.Port.DoorOpen = false;
            // Set only for the second call, once the door is closed again.
            kiosk.Machine.CreateTransOnAllWeightChange = true;
            // 16 is 8 items, so 2 were taken, which the issue record below shows.
            kiosk.Port.SetLoad("12-A02", 16);
            kiosk.Machine.OnEndIssue();
            Assert.Equal(8, Kiosk.CribMasterBin("12-A02").BinQuantity);
            Assert.Equal(2, kiosk.Issued.Single().Quantity);
        }

        [Fact]
        public void FreeStockBooksAtOnceOnlyWhenItHidesTransactions()
        {
            // With HideTransactions set, the 3 taken are written straight to CribMaster.
            var hidden = new Kiosk("13-A01").Start((c, hw, h) => new FreeStock(c, hw, h) { HideTransactions = true }, new InitialScreen());
            hidden.Port.SetLoad("13-A01", 14);
            hidden.Machine.OnEndIssue();
            Assert.Equal(7, Kiosk.CribMasterBin("13-A01").BinQuantity);

            var shown = new Kiosk("14-A01").Start((c, hw, h) => new FreeStock(c, hw, h), new InitialScreen());
            shown.Port.SetLoad("14-A01", 14);
            shown.Machine.OnEndIssue();
            // Without it, the kiosk books 3 as an issue and its own bin drops to 7 at once.
            // CribMaster stays at 10 until the pending transactions for crib 14 are saved.
            Assert.Equal(3, shown.Issued.Single().Quantity);
            Assert.Equal(7, Kiosk.KioskBin("14-A01").BinQuantity);
            Assert.Equal(10, Kiosk.CribMasterBin("14-A01").BinQuantity);
            ATRLiteManager.Global.SavePendingTranses(14, string.Empty);
            Assert.Equal(7, Kiosk.CribMasterBin("14-A01").BinQuantity);
        }

        [Fact]
        public void WalkInReceivesWhatIsPutOnPurchaseOrderBinsAndAdjustsTheRest()
        {
            var screen = new ReceiveScreen();
            var line = new ReceiveOneItem { CribBin = "15-A01" };
            // This line's CribBin is not one of the kiosk's bins; its alternate bin 15-A02 is.
            var alternate = new ReceiveOneItem { CribBin = "15-Z99", AlternateCribBinForReceive = "15-A02" };
            screen.POList.Add(line);
            screen.POList.Add(alternate);
            var kiosk = new Kiosk("15-A01", "15-A02", "15-A03");
            // Must follow the constructor, which resets the state to Normal, and come before
            // Start.
            UIController.Global.CurrentState = UIController.States.WalkinKiosk;
            kiosk.Start((c, hw, h) => new WalkInWeighStation(c, hw, h), screen);

            // 26 is 13 items (3 put on), 24 is 12 (2 put on) and 18 is 9 (1 taken).
            kiosk.Port.SetLoad("15-A01", 26);
            kiosk.Port.SetLoad("15-A02", 24);
            kiosk.Port.SetLoad("15-A03", 18);
            kiosk.Machine.OnEndIssue();

            // The two purchase-order bins record what was put on as received quantities and leave
            // CribMaster at 10. 15-A03, which has no order line, is adjusted to 9. No issue is
            // booked.
            Assert.Equal(3, line.RecdQuantity);
            Assert.Equal(2, alternate.RecdQuantity);
            Assert.Equal(10, Kiosk.CribMasterBin("15-A01").BinQuantity);
            Assert.Equal(10, Kiosk.CribMasterBin("15-A02").BinQuantity);
            Assert.Equal(9, Kiosk.CribMasterBin("15-A03").BinQuantity);
            Assert.Empty(kiosk.Issued);
        }

        [Fact]
        public void AdjustmentScreensAdjustCribMasterUnlessAReasonCodeIsRequiredAndMissing()
        {
            var adjusted = new Kiosk("16-A01").Start((c, hw, h) => new WeighStation(c, hw, h), new AdjustCountScreen());
            adjusted.Port.SetLoad("16-A01", 14);
            adjusted.Machine.OnEndIssue();
            Assert.Equal(7, Kiosk.CribMasterBin("16-A01").BinQuantity);
            Assert.Empty(adjusted.Issued);
            // The kiosk bin reaches 7 later than the CribMaster bin, so the test polls for up to 5
            // seconds.
            Assert.True(SpinWait.SpinUntil(() => Kiosk.KioskBin("16-A01").BinQuantity == 7, 5000));

            var issued = new Kiosk("17-A01").Start((c, hw, h) => new WeighStation(c, hw, h), new AdjustCountScreen());
            // Turned on after Start but before the end of issue. CribMaster is still adjusted to
            // 7, and the 3 are also booked as an issue.
            GlobalSettingsCache.Set("Options", "ReasonCode_ADJUST", true);
            issued.Port.SetLoad("17-A01", 14);
            issued.Machine.OnEndIssue();
            Assert.Equal(7, Kiosk.CribMasterBin("17-A01").BinQuantity);
            Assert.Equal(3, issued.Issued.Single().Quantity);

            // Crib settings are read by the machine, so this is set before Start.
            Kiosk.Settings(18, typeof(WeighStation)).IssueOnStartup = true;
            var startup = new Kiosk("18-A01").Start((c, hw, h) => new WeighStation(c, hw, h), new StartupScreen());
            startup.Port.SetLoad("18-A01", 14);
            startup.Machine.OnEndIssue();
            Assert.Equal(3, startup.Issued.Single().Quantity);
        }

        [Fact]
        public void AdjustmentsThatFailBookOnlyTheBinsNotAdjusted()
        {
            var kiosk = new Kiosk("24-A01", "24-A02").Start((c, hw, h) => new WeighStation(c, hw, h), new AdjustCountScreen());
            var cribMasterBin = Kiosk.CribMasterBin("24-A02");
            // Starting 24-A02 at 1 in CribMaster makes its adjustment fail. 24-A01 is still
            // adjusted to 7, and only 24-A02 appears in the issues.
            cribMasterBin.BinQuantity = 1;
            cribMasterBin.Save();
            kiosk.Port.SetLoad("24-A01", 14);
            kiosk.Port.SetLoad("24-A02", 14);
            kiosk.Machine.OnEndIssue();
            Assert.Equal(7, Kiosk.CribMasterBin("24-A01").BinQuantity);
            Assert.Equal("24-A02", kiosk.Issued.Single().CribBin);

            var unread = new Kiosk("25-A01").Start((c, hw, h) => new WeighStation(c, hw, h), new AdjustCountScreen());
            // The option is set as the string "true" here, not as a bool. The test expects both
            // the adjustment to 7 and an issue of 3.
            GlobalSettingsCache.Set("Options", "ReasonCode_ADJUST", "true");
            unread.Port.SetLoad("25-A01", 14);
            unread.Machine.OnEndIssue();
            Assert.Equal(7, Kiosk.CribMasterBin("25-A01").BinQuantity);
            Assert.Equal(3, unread.Issued.Single().Quantity);
        }

        [Fact]
        public void LogLightKitsLogsEachIncompleteKitOfTheCrib()
        {
            Kiosk.Settings(19, typeof(WeighStation)).LogLightKits = true;
            var kiosk = new Kiosk("19-A01", "19-K01", "19-K02");
            // Loads are set before Start, so the logging runs at startup. 19-K01 keeps its full
            // 20; only 19-K02 is logged, and 19-A01 is not logged even though it is light.
            kiosk.Port.SetLoad("19-A01", 1);
            kiosk.Port.SetLoad("19-K02", 1);
            kiosk.Start((c, hw, h) => new WeighStation(c, hw, h), new InitialScreen());

            // The log entry is written asynchronously, so the test waits up to 5 seconds for it.
            Assert.True(SpinWait.SpinUntil(() => EventLogger.Entries.Contains("Detail WEIGHSTATION 19: Incomplete kit in bin 19-K02"), 5000));
            Assert.DoesNotContain(EventLogger.Entries, e => e.Contains("Incomplete kit in bin 19-K01") || e.Contains("bin 19-A01"));
        }
    }
}
