/*
 * Checks how the weigh-station helper completes transfer requests when items are put on a bin, and
 * what GetBinArgs reports for a bin. Start saves a transfer request for the bin and starts a
 * kiosk. PutOn puts the items on the scale, reads the weight and calls CompleteTransfer. The tests
 * compare the returned value with CribMaster and kiosk bins, request status and the event log,
 * while changing the employee, connection, tolerance and reason-code option.
 */
using System;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Controls.Screens;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using ValviVik.CribMaster.BLLib;
using ValviVik.CribMaster.BOL.Managers;
using ValviVik.CribMaster.Data.Util;
using Xunit;

namespace Tests
{
    public class TransferTests
    {
        /// <summary>
        /// Saves an Initiated transfer request ordered now, then starts a plain weigh station on
        /// the bin.
        /// </summary>
        private static Kiosk Start(string cribBin, int id, int ordered, TransferType type = TransferType.Standard)
        {
            new TransferRequest
            {
                Id = id, CribBinTo = cribBin, Quantity = ordered, TransferType = type,
                TransferStatus = TransferStatus.Initiated, DateOrdered = DateTime.Now
            }.Save();
            return new Kiosk(cribBin).Start((c, hw, h) => new WeighStation(c, hw, h), new InitialScreen());
        }

        /// <summary>
        /// Load is absolute: 20 for the starting 10 items plus 2 per item put on. For example, 6
        /// items gives 32. GetWeight reads the new weight before CompleteTransfer is called, and
        /// the items are passed as a negative quantity.
        /// </summary>
        private static int PutOn(Kiosk kiosk, string cribBin, int items, int tolerancePercent, bool satelliteOnly = false)
        {
            kiosk.Port.SetLoad(cribBin, 20 + 2 * items);
            kiosk.Scales.GetWeight(cribBin, false);
            string errorMessage;
            return kiosk.Helper.CompleteTransfer(cribBin, -items, tolerancePercent, satelliteOnly, true, out errorMessage);
        }

        [Fact]
        public void ItemsPutOnWithinToleranceCompleteTheTransfer()
        {
            var kiosk = Start("41-A01", 4101, 5);
            ATRLiteManager.Global.CurrentEmployee = null;
            ATRLiteManager.DefaultEmployee = "KIOSK";

            // 6 is within 20% of the 5 ordered (5 × 1.2 = 6). Both stores go to 15 and the weight
            // to 32.
            Assert.Equal(-1, PutOn(kiosk, "41-A01", 6, 20));
            Assert.Equal(15, Kiosk.CribMasterBin("41-A01").BinQuantity);
            Assert.Equal(15, Kiosk.KioskBin("41-A01").BinQuantity);
            Assert.Equal(32m, Kiosk.KioskBin("41-A01").LastTransWeight);
            Assert.Equal(TransferStatus.Completed, TransferRequest.Get("4101").TransferStatus);
            // The kiosk runs under the default employee and leaves no current employee behind.
            Assert.Null(ATRLiteManager.Global.CurrentEmployee);
        }

        [Fact]
        public void ATransferAdjustReasonCodeTransfersTheOrderAndAdjustsTheDifferenceOrBooksAllThatCannotBeAdjusted()
        {
            // An older, unsatisfied request for the same bin. It stays Initiated.
            new TransferRequest { Id = 4201, CribBinTo = "42-A01", Quantity = 3, DateOrdered = DateTime.Today.AddDays(-1) }.Save();
            var owing = Start("42-A02", 4203, 5);
            var cribMasterBin = Kiosk.CribMasterBin("42-A02");
            // Starting CribMaster at -10 sets up the case that can't be adjusted below.
            cribMasterBin.BinQuantity = -10;
            cribMasterBin.Save();
            var kiosk = Start("42-A01", 4202, 5, TransferType.Satellite);
            GlobalSettingsCache.Set("Options", "ReasonCode_TransferAdjust_Def", "XFER");

            // With satellite-only set, the 6 put on bring both stores to 16 and the call returns
            // 0.
            Assert.Equal(0, PutOn(kiosk, "42-A01", 6, 20, true));
            Assert.Equal(16, Kiosk.CribMasterBin("42-A01").BinQuantity);
            Assert.Equal(16, Kiosk.KioskBin("42-A01").BinQuantity);
            Assert.Equal(TransferStatus.Initiated, TransferRequest.Get("4201").TransferStatus);

            // Here the call returns -4 and CribMaster goes from -10 to -5.
            Assert.Equal(-4, PutOn(owing, "42-A02", 4, 20));
            Assert.Equal(-5, Kiosk.CribMasterBin("42-A02").BinQuantity);
        }

        [Fact]
        public void TheQuantityIsReturnedWhenNoTransferIsCompleted()
        {
            var kiosk = Start("43-A01", 4301, 5);
            // With 0 tolerance, 8 on an order of 5 doesn't complete, and the quantity is returned.
            Assert.Equal(-8, PutOn(kiosk, "43-A01", 8, 0));
            // A bin with no kiosk station also returns its quantity.
            Assert.Equal(-5, kiosk.Helper.CompleteTransfer("43-A09", -5, 0, false, true, out _));

            ATRLiteManager.Global.CurrentEmployee = null;
            Assert.Equal(-5, PutOn(kiosk, "43-A01", 5, 0));
            // With no employee, the transfer is logged as not processed.
            Assert.Contains(EventLogger.Entries, e => e.Contains("Transfer was not processed: ") && e.Contains("in bin 43-A01"));

            ATRLiteManager.Connected = false;
            ATRLiteManager.DefaultEmployee = "KIOSK";
            // When disconnected, even a matching 5 returns -5 and CribMaster stays at 10.
            Assert.Equal(-5, PutOn(kiosk, "43-A01", 5, 0));
            Assert.Equal(10, Kiosk.CribMasterBin("43-A01").BinQuantity);
        }

        [Fact]
        public void GetBinArgsGivesTheKioskBinValues()
        {
            var kiosk = Start("44-A01", 4401, 1);
            var args = kiosk.Helper.GetBinArgs("44-A01");
            // Order is unit weight 2, previous weight 20, quantity 10 and default quantity 1,
            // which matches the 1 ordered.
            Assert.Equal(new double[] { 2, 20, 10, 1 }, new[] { args.SingleItemWeight, args.PrevBinWeight, args.CurrentBinQty, args.DefaultQuantity });

            var unknown = kiosk.Helper.GetBinArgs("44-Z99");
            Assert.Equal(new double[] { 0, 0, 0, 0 }, new[] { unknown.SingleItemWeight, unknown.PrevBinWeight, unknown.CurrentBinQty, unknown.DefaultQuantity });

            var station = Kiosk.KioskBin("44-A01");
            station.UnitWeight = null;
            station.Save();
            // A missing unit weight gives NaN, not 0.
            Assert.True(double.IsNaN(kiosk.Helper.GetBinArgs("44-A01").SingleItemWeight));
        }
    }
}
