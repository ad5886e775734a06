/*
 * Connects a weigh-station machine's events to inventory transactions, bin adjustments, transfers
 * and the kiosk UI. Setting Machine subscribes to its WeightAdded and OverCapacity events.
 * Initialize, which needs Machine already set, subscribes to EndIssue and flushes pending issues
 * while _initialized is still false. Machine_EndIssue sends each batch of passive issues to the
 * receive list, to auto transactions or to bin adjustments, depending on the machine type and the
 * active screen. It then stores each bin's last scale weight and can queue kit checks.
 * CompleteTransfer, Receive and Adjust match weight-derived quantities to transfers and receipts
 * and recalibrate unit weights.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Controls;
using ValviVik.ATR.Controls.Screens;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.Hardware.Hardware;
using ValviVik.ATR.MachineManagement;
using ValviVik.ATR.MachineManagement.Hardware;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using ValviVik.CribMaster.BLLib;
using ValviVik.CribMaster.BOL.Managers;
using ValviVik.CribMaster.BOL.Managers.Receiving;
using ValviVik.CribMaster.Data;
using ValviVik.CribMaster.Data.Util;
using WeighStationMachine;
using ValviVik.ATR.Controls.MessageBoxHelper;
using CommonResources;
using System.Configuration;
using Csla;
using System.Windows.Forms;
using System.Linq;
namespace WeighStationUtilities
{
    /// <summary>
    /// Wrapper for a Weigh station with the facade required by WeighStationMachine.IWeighStationHelper
    /// </summary>
    public class WeighStationHelper : IWeighStationHelper, IReceive
    {
        /// <summary>
        /// Stays false until Initialize finishes, so EndIssue batches raised during Initialize's
        /// OnEndIssue call are treated as startup processing and logged as such in the door-switch
        /// branch.
        /// </summary>
        private bool _initialized;

        #region private fields

        private int _doorSwitchBusy = 0;
        private IWeighStation _machine;
        #endregion
        #region events

        /// <summary>
        /// Raised through OnReceive with the crib-bin and whether a positive received or transfer
        /// quantity was found for it.
        /// </summary>
        public event ReceiveReporter Received;

        #endregion

        #region .ctor
        public WeighStationHelper()
        {

        }
        /// <summary>
        /// Machine must be set first, because it is cast to IPassiveIssue here. The handler is
        /// attached before OnEndIssue so that anything that call raises goes through
        /// Machine_EndIssue with _initialized still false.
        /// </summary>
        public void Initialize()
        {
            // just for initialization
            ((IPassiveIssue)Machine).EndIssue += new Action<IPassiveIssue,
                IList<PassiveIssueObject>>(Machine_EndIssue);
            Machine.OnEndIssue();
            _initialized = true;
        }
        #endregion

        #region machine event handlers

        /// <summary>
        /// Passive issue quantities are signed: a negative Quantity means weight was added to the
        /// bin, and the receive branch turns it into a positive received amount. Whichever type
        /// branch runs, every entry still left in passiveIssues afterwards gets its station's
        /// LastTransWeight refreshed. The kit scan may then be queued.
        /// </summary>
        private void Machine_EndIssue(IPassiveIssue sender, IList<PassiveIssueObject> passiveIssues)
        {
            if (Machine is FreeStock)
            {
                ProcessAbsentTranses(Machine.Crib, passiveIssues, (Machine as FreeStock).HideTransactions);
            }
            else if (Machine is WalkInWeighStation && UIController.Global.CurrentState == UIController.States.WalkinKiosk)
            {
                var screen = UIController.Global.ActiveScreen as ReceiveScreen;
                // List change notifications are switched off for the bulk update and turned back
                // on with one RefreshGrid afterwards, so the grid does not redraw once per edited
                // row.
                screen.POList.RaiseListChangedEvents = false;
                foreach (ReceiveOneItem item in screen.POList)
                {
                    // An alternate receive bin takes precedence over the item's own bin when
                    // matching scale activity.
                    var theBin = string.IsNullOrEmpty(item.AlternateCribBinForReceive) ? item.CribBin : item.AlternateCribBinForReceive;
                    if (!string.IsNullOrEmpty(theBin))
                    {
                        // Only the first negative (weight-gain) entry for the bin is used, and
                        // matching ignores case. For example, Quantity -5 sets RecdQuantity to 5.
                        // Removing the entry keeps it from also becoming an automatic transaction
                        // below.
                        var wsItem = passiveIssues.FirstOrDefault(p => string.Equals(p.CribBin, theBin, StringComparison.InvariantCultureIgnoreCase) && p.Quantity < 0);
                        if (wsItem != null)
                        {
                            item.RecdQuantity = -wsItem.Quantity;
                            passiveIssues.Remove(wsItem);
                        }
                    }
                }
                screen.POList.RaiseListChangedEvents = true;
                screen.RefreshGrid();
                // Whatever was not claimed by a receipt line becomes transactions or adjustments,
                // and pending transactions are saved.
                ProcessAbsentTranses(Machine.Crib, passiveIssues, true);
            }
            else if (Machine.HardwareInterface is IDoorSwitch)
            {
                var doorSwitch = Machine.HardwareInterface as IDoorSwitch;
                // Transactions are only created while the door is closed. With the door open the
                // batch skips this step but still updates weights below.
                if (!doorSwitch.IsDoorOpen())
                    ProcessAbsentTranses(Machine.Crib, passiveIssues, true);
                // Only the batch flushed during Initialize is logged as startup processing.
                if (!_initialized && passiveIssues.Count > 0)
                {
                    var message = string.Format("{0} WeighStation transactions processed on startup", passiveIssues.Count);
                    EventLogger.Log(message, EventLogTypes.Detail, "WEIGHSTATION", Machine.Crib.ToString());
                }
            }

            foreach (var p in passiveIssues)
            {
                // Zero-quantity entries leave the stored weight alone unless it still holds the -1
                // value, so an uninitialised station gets a baseline weight from the first batch.
                var station = Csla.WORMapper.WORMapperBusinessBase<ValviVik.ATR.Data.STATION>.Get(p.CribBin);
                if (station != null)
                {
                    if (p.Quantity == 0 && station.LastTransWeight != -1.0m)
                        continue;
                    var stationWeight = (Machine.HardwareInterface as WeighStationMachineInterface).GetLastWeight(p.CribBin);
                    station.LastTransWeight = (decimal)stationWeight;
                    station.Save();
                }
            }
            // When LogLightKits is set, every bin in the sender's crib is checked for incomplete
            // kits on a thread-pool thread, so the event handler returns without waiting for the
            // scale reads.
            if ((WeighStationMachine.Properties.Settings.Default.GetCribSettings(Machine.Crib, Machine.GetType()) as WeighStationMachine.Properties.Settings).LogLightKits)
            {
                System.Threading.WaitCallback kitCallback = state =>
                {
                    foreach (var theBin in MachineManager.GlobalManager.CribBinProvider(((IMachine)sender).Crib))
                    {
                        WeighStationKitProcess(theBin, false);
                    }
                };

                System.Threading.ThreadPool.QueueUserWorkItem(kitCallback);
            }
        }
        #endregion

        /// <summary>
        /// Matches a weight-derived change against the first transfer into cribBin. The quantity is
        /// the signed passive-issue value, so -10 means 10 units arrived. It returns the part of
        /// quantity that the transfer did not account for. For example, quantity -10 against a
        /// 10-unit transfer returns 0. With no match, when disconnected, or on any failure, the
        /// original quantity is returned. The caller can then still record that change.
        /// </summary>
        public int CompleteTransfer(string cribBin, int quantity, int tolerancePercent, bool satelliteOnly, bool initiatedOnly, out string errorMessage)
        {
            errorMessage = string.Empty;

            // The sign is flipped so that an arrival is positive; the sign is flipped back at the
            // return.
            int atrLiteQuantityDelta = -quantity;

            if (ATRLiteManager.Connected)
            {
                try
                {
                    // The {0} placeholder is left unformatted here; cribBin is passed next to the
                    // criteria string to GetList.
                    StringBuilder searchCriteria = new StringBuilder("CribBinTo={0}");
                    if (satelliteOnly)
                    {
                        searchCriteria = searchCriteria.AppendFormat(
                            " AND TransferType={0}",
                            (int)TransferType.Satellite);
                    }

                    if (initiatedOnly)
                    {
                        searchCriteria = searchCriteria.AppendFormat(
                            " AND TransferStatus={0}",
                            (int)ValviVik.CribMaster.Data.Util.TransferStatus.Initiated);
                    }

                    TransferRequest ti = TransferRequestList.GetList(searchCriteria.ToString(),
                        "DateOrdered", cribBin).FirstOrDefault();

                    if (ti != null)
                    {
                        int originalTransQty = ti.Quantity;
                        // Integer rounding half-up of quantity*percent/100. For example, 7 units
                        // at 10%: (70+50)/100 = 1, giving the range 6..8. 3 units at 10%:
                        // (30+50)/100 = 0, so only an exact 3 matches.
                        int tolerance = originalTransQty * tolerancePercent;
                        tolerance += 50;
                        tolerance /= 100;

                        int upperTolerance = originalTransQty + tolerance;
                        int lowerTolerance = originalTransQty - tolerance;

                        if (atrLiteQuantityDelta >= lowerTolerance &&
                            atrLiteQuantityDelta <= upperTolerance)
                        {
                            var reasonCode = GlobalSettingsCache.Get<string>("Options",
                                "ReasonCode_TransferAdjust_Def", string.Empty);

                            // With an adjustment reason code configured, the full requested
                            // quantity is transferred and any gap is corrected by a reason-coded
                            // count adjustment below. Without one, the smaller of the requested
                            // and measured amounts is transferred.
                            if (!string.IsNullOrEmpty(reasonCode))
                            {
                                ti.TsfQuantity = ti.Quantity;
                            }
                            else if (originalTransQty >= atrLiteQuantityDelta)
                            {
                                ti.TsfQuantity = atrLiteQuantityDelta;
                            }
                            else
                            {
                                ti.TsfQuantity = originalTransQty;
                            }

                            // The delta now holds the difference between measured and requested.
                            // For example, measured 9 against requested 10 leaves -1, and measured
                            // 11 leaves +1.
                            atrLiteQuantityDelta -= originalTransQty;

                            // Records whether a default employee was logged in just for this save,
                            // so the finally block can undo only that login.
                            bool setDefaultEmp = false;
                            try
                            {
                                if (string.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee))
                                {
                                    setDefaultEmp = true;
                                    ATRLiteManager.Global.CurrentEmployee =
                                        ATRLiteManager.DefaultEmployee;
                                    UserManager.Global.SetWxPrincipal(false);
                                }
                                else if (Csla.ApplicationContext.User == null ||
                                    (!Csla.ApplicationContext.User.Identity.IsAuthenticated ||
                                    Csla.ApplicationContext.User is Csla.WORMapper.AdminPrincipal))
                                {
                                    UserManager.Global.SetWxPrincipal(false);
                                }

                                var transferManager = TransferManager.Create();
                                transferManager.AddTransfer(ti);
                                transferManager = transferManager.Save();

                                // The saved manager's first transfer carries any server-side
                                // error. Throwing it sends control to the catch, which returns the
                                // full original quantity.
                                ti = transferManager.TransferList[0];
                                if (!string.IsNullOrEmpty(ti.ErrorMessage))
                                {
                                    throw new Exception(ti.ErrorMessage);
                                }

                                ValviVik.ATR.Data.STATION station = Csla.WORMapper.WORMapperBusinessBase<ValviVik.ATR.Data.STATION>.Get(cribBin);
                                // The local station record gets the transferred amount added and
                                // its weight baseline reset to the current scale reading, so the
                                // next passive issue is measured from here.
                                station.SetBinQuantity(station.BinQuantity.GetValueOrDefault(0) + ti.TsfQuantity);
                                var stationWeight = (Machine.HardwareInterface as WeighStationMachineInterface).GetLastWeight(cribBin);
                                station.LastTransWeight = (decimal)stationWeight; 
                                station.Save();
                                // A nonzero residual is booked as a count adjustment only when a
                                // reason code exists. Otherwise it stays in the return value for
                                // the caller.
                                if (atrLiteQuantityDelta != 0 && !string.IsNullOrEmpty(reasonCode))
                                {
                                    var cribMasterStation = Csla.WORMapper.WORMapperBusinessBase<ValviVik.CribMaster.Data.STATION>.Get(cribBin);
                                    // For example, a residual of -1 on a bin showing 20 requests a
                                    // new quantity of 19.
                                    int newBinQuantity = cribMasterStation.BinQuantity.GetValueOrDefault(0) + atrLiteQuantityDelta;

                                    // check for flags
                                    bool adjustUsage = GlobalSettingsCache.Get("Purchasing", "AdjustUsage", false);
                                    InventoryManager.CountFlags flags = 0;
                                    if (adjustUsage)
                                        flags |= InventoryManager.CountFlags.UpdateUsage;

                                    BinQuantityChanger binQuantityChanger = BinQuantityChanger.Create(cribMasterStation);
                                    cribMasterStation.BinQuantityChanger = binQuantityChanger;

                                    binQuantityChanger.EmployeeId = string.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee) ? ATRLiteManager.DefaultEmployee : ATRLiteManager.Global.CurrentEmployee;
                                    binQuantityChanger.CountOptions = flags;
                                    binQuantityChanger.NewBinQuantity = newBinQuantity;
                                    binQuantityChanger.ReasonCode = reasonCode;

                                    bool binSave = false;
                                    if (binQuantityChanger.BrokenRulesCollection.ErrorCount > 0)
                                    {
                                        // When the changer has broken rules, nothing is saved and
                                        // the caller receives the full original quantity.
                                        atrLiteQuantityDelta = -quantity;
                                    }
                                    else
                                    {
                                        binSave = true;
                                    }

                                    if (binSave)
                                    {
                                        // After the save, the local station's quantity is copied
                                        // from cribMasterStation so the two records agree, and the
                                        // residual is cleared because it has been booked.
                                        cribMasterStation = cribMasterStation.Save();
                                        // Update the ATR'Lite item 
                                        ValviVik.ATR.Data.STATION stationSave = Csla.WORMapper.WORMapperBusinessBase<ValviVik.ATR.Data.STATION>.Get(cribBin);
                                        stationSave.SetBinQuantity(cribMasterStation.BinQuantity.GetValueOrDefault(0));
                                        stationSave.Save();
                                        atrLiteQuantityDelta = 0;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure in the transfer path makes the caller receive the
                                // full original quantity, as the logged message describes.
                                atrLiteQuantityDelta = -quantity;
                                ATRLiteManager.Logger.Error("Error completing automatic transfer", ex);
                                EventLogger.Log("Transfer was not processed: {0}; " +
                                    "A transaction has been created to account for the change " +
                                    "in bin qty in bin {1}", EventLogTypes.Detail,
                                    "WEIGHSTATION", Machine.Crib.ToString(),
                                    ex.Message, cribBin);
                            }
                            finally
                            {
                                // Only a login made by this method is cleared; an employee already
                                // logged in stays logged in.
                                if (setDefaultEmp)
                                    ATRLiteManager.Global.ClearOutLoginValues();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure outside the inner try, such as the transfer lookup, marks the
                    // connection as lost and returns the original quantity.
                    atrLiteQuantityDelta = -quantity;
                    ATRLiteManager.SetDisconnected(ex);
                }
            }

           
            return -atrLiteQuantityDelta;
        }
        /// <summary>
        /// Handles WeightAdded from the machine. Gains are logged when RecordWeightGains is set and
        /// either no restock employee is configured or a different, non-empty employee is logged
        /// in. Gains by the restock employee, or by nobody when one is configured, are not logged.
        /// The bin is then always checked as a possibly returned kit.
        /// </summary>
        public void Machine_WeightAdded(string cribBin, double weightAdded)
        {
            var settings = WeighStationMachine.Properties.Settings.Default.
                GetCribSettings(Utilities.CribOf(cribBin),
                Machine.GetType()) as WeighStationMachine.Properties.Settings;
            if (settings.RecordWeightGains)
            {
                if (string.IsNullOrEmpty(settings.RestockEmployeeId) ||
                    (!string.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee) &&
                    !settings.RestockEmployeeId.Equals(ATRLiteManager.Global.CurrentEmployee)))
                {
                    string message = string.Format("Employee {0} added {1} to {2}",
                        ATRLiteManager.Global.CurrentEmployee, weightAdded, cribBin);
                    EventLogger.Log(message, EventLogTypes.Advisory, "WEIGHSTATION",
                        ATRLiteManager.Global.CurrentEmployee);
                }
            }
            // call log light kits on return
            WeighStationKitProcess(cribBin, true);

        }

        /// <summary>
        /// A scale bin whose second '-'-separated segment contains K or k is treated as a kit. The
        /// bin is flagged incomplete when its current weight is below SingleItemWeight times the
        /// threshold. For example, a unit weight of 2.0 with threshold 0.95 flags anything under
        /// 1.9. A NaN SingleItemWeight makes the comparison false, so bins with no unit weight are
        /// never flagged.
        /// </summary>
        private void WeighStationKitProcess(string cribBin, bool onReturn)
        {
            // This assumes the bin id has at least one '-'; only bins passing IsScaleBin reach the
            // index.
            var splitter = cribBin.Split('-');
            if (WeighStation.IsScaleBin(cribBin))
            {
                if (splitter[1].Contains('K') || splitter[1].Contains('k'))
                {
                    // its a kit
                    var weight = (Machine.HardwareInterface as WeighStationMachineInterface).GetWeight(cribBin, false);

                    // compare against the singleItemWeight
                    var thresholdSetting = WeighStationMachine.Properties.Settings.Default.GetCribSettings(
                        Machine.Crib, Machine.GetType()) as WeighStationMachine.Properties.Settings;
                    double threshold = .95;
                    double.TryParse(thresholdSetting.KitWeightThreshold, out threshold);
                    // GetBinArgs reads the unit weight from the local station record, not from the
                    // scale.
                    var args = GetBinArgs(cribBin);
                    if (args.SingleItemWeight * threshold > weight)
                    {
                        // return worker put back a Kit on incomplete
                        if (onReturn)
                        {
                            // On a return, the incomplete kit is logged as an advisory and the
                            // user gets a modal warning. A background scan only writes a detail
                            // log entry.
                            string message = string.Format("Employee {0} returned an incomplete kit to station {1}",
                                ATRLiteManager.Global.CurrentEmployee, cribBin);
                            EventLogger.Log(message, EventLogTypes.Advisory, "WEIGHSTATION",
                                Machine.Crib.ToString());
                            UIController.Global.UserInteractionRequest(string.Format("Kit returned incomplete to bin {0}", cribBin), "Warning: Incomplete Kit", MessageBoxButtons.OK, true);
                            return;
                        }
                        string message2 = string.Format("Incomplete kit in bin {0}", cribBin);
                        EventLogger.Log(message2, EventLogTypes.Detail, "WEIGHSTATION",
                        Machine.Crib.ToString());
                    }
                }
            }
        }
        #region private methods
        /// <summary>
        /// Picks how a batch of scale changes is booked. On InitialScreen, when the machine always
        /// creates transactions, or on StartupScreen with IssueOnStartup set, every change becomes
        /// a transaction. On count, receive, transfer-completion and startup screens, bin
        /// adjustments are tried first, and only the entries left over become transactions if
        /// DoAdjustments reports failure. On any other screen nothing is booked here.
        /// </summary>
        private void ProcessAbsentTranses(int crib, IList<PassiveIssueObject> passiveIssues, bool savePending)
        {
            if (Machine.CreateTransOnAllWeightChange ||
                UIController.Global.ActiveScreen is InitialScreen ||
                (UIController.Global.ActiveScreen is StartupScreen &&
                (WeighStationMachine.Properties.Settings.Default.GetCribSettings(Machine.Crib,
                Machine.GetType()) as WeighStationMachine.Properties.Settings).IssueOnStartup))
            {
                CreateAutoTranses(crib, passiveIssues, savePending);
            }
            else
            {
                var applicableScreen = UIController.Global.ActiveScreen is AdjustCountScreen ||
                    UIController.Global.ActiveScreen is ReceiveScreen || UIController.Global.ActiveScreen is CompleteTransfersScreen;

                // DoAdjustments removes entries from this copy, which leaves the caller's list
                // intact for the LastTransWeight update in Machine_EndIssue.
                var notAdjusted = passiveIssues.ToList();
                if ((applicableScreen || UIController.Global.ActiveScreen is StartupScreen ||
                    UIController.Global.ActiveScreen is InitialScreen) && !DoAdjustments(applicableScreen, notAdjusted))
                    CreateAutoTranses(crib, notAdjusted, savePending);
            }

        }

        /// <summary>
        /// Clears the global StopTransaction flag while the batch is processed through a fresh
        /// PassiveIssueManager, then puts back the saved value.
        /// </summary>
        private void CreateAutoTranses(int crib, IList<PassiveIssueObject> passiveIssues, bool savePending)
        {
            bool stopTrans = ValviVik.ATR.BOL.ATRLiteRFID.GlobalManager.StopTransaction;
            ValviVik.ATR.BOL.ATRLiteRFID.GlobalManager.StopTransaction = false;
            var transactionManager = new PassiveIssueManager();
            transactionManager.PassiveIssueManager_EndIssue((IPassiveIssue)Machine, passiveIssues);
            PassiveIssueManager.OnEndPassiveIssue(transactionManager);
            if (savePending)
            {
                // Pending transactions are saved only when the caller asks. The door-switch and
                // receive paths pass true; FreeStock passes its HideTransactions setting.
                ATRLiteManager.Global.SavePendingTranses(crib, string.Empty);
            }

            ValviVik.ATR.BOL.ATRLiteRFID.GlobalManager.StopTransaction = stopTrans;
        }

        /// <summary>
        /// Books each scale change as a direct bin-quantity adjustment and removes each successful
        /// one from passiveIssues. It returns false when settings or stations can't be read, when a
        /// required reason code is missing, or when any save fails. The caller then turns the
        /// remaining entries into transactions. Entries whose station has no item stay in the list
        /// but don't make the result false.
        /// </summary>
        private bool DoAdjustments(bool receiveOrAdjust, IList<PassiveIssueObject> passiveIssues)
        {
            bool connected = ATRLiteManager.Connected;
            bool adjustUsage = false;
            try
            {
                adjustUsage = GlobalSettingsCache.Get("Purchasing", "AdjustUsage", false);
                // Reaching this line proves the settings store answered, so the result no longer
                // depends on the earlier Connected value.
                connected = true;
            }
            catch (Exception ex)
            {
                ATRLiteManager.SetDisconnected(ex);
                connected = false;
            }
            if (!connected)
            {
                return false;
            }

            string reasonCode = string.Empty;

            ApplicationSettingsBase machineSettings;
            bool reasonCodeRequired;
            try
            {
                machineSettings = WeighStationMachine.Properties.Settings.Default.GetCribSettings(
                    Machine.Crib, Machine.GetType());
                reasonCodeRequired = GlobalSettingsCache.Get("Options",
                    "ReasonCode_ADJUST", false);
                // The reason code comes from the machine's DefaultReasonCode, then from the global
                // default. If both are empty and a reason code is required, nothing is adjusted.
                reasonCode = ((WeighStationMachine.Properties.Settings)machineSettings).
                    DefaultReasonCode;
                if (string.IsNullOrEmpty(reasonCode))
                {
                    reasonCode = GlobalSettingsCache.Get("Options",
                        "ReasonCode_ADJUST_Def", "");
                }

                if (string.IsNullOrEmpty(reasonCode))
                {
                    if (reasonCodeRequired)
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                ATRLiteManager.SetDisconnected(ex);
                return false;
            }

            foreach (PassiveIssueObject p in passiveIssues.ToList())
            {
                ValviVik.CribMaster.Data.STATION iRow = null;
                try
                {
                    // A lookup failure stops the loop; entries from this one on stay in the list
                    // for transaction creation.
                    iRow = Csla.WORMapper.WORMapperBusinessBase<ValviVik.CribMaster.Data.STATION>.Get(p.CribBin);
                }
                catch (Exception ex)
                {
                    ATRLiteManager.SetDisconnected(ex);
                    connected = false;
                    break;
                }

                if (iRow != null && !string.IsNullOrEmpty(iRow.Item))
                {
                    var binQuantityChanger = BinQuantityChanger.Create(iRow);
                    binQuantityChanger.ReasonCode = reasonCode;

                    if (adjustUsage)
                        binQuantityChanger.CountOptions = InventoryManager.CountFlags.UpdateUsage;
                    binQuantityChanger.EmployeeId = string.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee)
                        ? ATRLiteManager.DefaultEmployee : ATRLiteManager.Global.CurrentEmployee;
                    // The new quantity is the bin quantity minus the signed change. For example,
                    // bin 20 with Quantity 3 (taken) gives 17, and with Quantity -5 (added) gives
                    // 25.
                    binQuantityChanger.NewBinQuantity = iRow.BinQuantity.GetValueOrDefault(0) - p.Quantity;
                    // log a message
                    try
                    {
                        ATRLiteManager.Logger.InfoFormat("Automatically adjusting the quantity on cribbin {0} from {1} to {2}",
                        p.CribBin, binQuantityChanger.OldBinQuantity, binQuantityChanger.NewBinQuantity);
                        // save
                        binQuantityChanger = binQuantityChanger.Save();
                        passiveIssues.Remove(p);
                    }
                    catch (Exception ex)
                    {
                        ATRLiteManager.Logger.Error(string.Format("Unable to adjust scale {0} quantity from {1} to {2}",
                        p.CribBin, binQuantityChanger.OldBinQuantity, binQuantityChanger.NewBinQuantity), ex);
                        connected = false;
                    }
                    finally
                    {
                        // Runs after each attempt, successful or not. The active screen is
                        // refreshed on the UI thread. Receive, count and transfer screens reload
                        // station data in the background; startup screens start a full sync
                        // instead.
                        var syncContext = UIController.Global.RequestSynchronizationContext();
                        if (syncContext != null)
                        {
                            syncContext.Post(new System.Threading.SendOrPostCallback(
                                state =>
                                {
                                    UIController.Global.ActiveScreen.Refresh();
                                }), null);
                        }
                        if (receiveOrAdjust)
                            System.Threading.ThreadPool.QueueUserWorkItem(state => DataDownloader.GetStations());
                        else
                            ATRLiteManager.Global.DoFullSyncAsync();
                    }
                }
            }

            return connected;
        }
        #endregion

        /// <summary>
        /// The setter removes each handler before adding it again, so assigning the same machine
        /// twice does not double-subscribe. The hardware interface is cast directly to
        /// WeighStationMachineInterface, so any other interface type throws here.
        /// </summary>
        public IWeighStation Machine
        {
            get { return _machine; }
            set
            {
                _machine = value;
                if (_machine != null)
                {
                    _machine.WeightAdded -= new Action<string, double>(Machine_WeightAdded);
                    _machine.WeightAdded += new Action<string, double>(Machine_WeightAdded);
                    if (_machine.HardwareInterface != null)
                    {
                        var iWs = (WeighStationMachineInterface)_machine.HardwareInterface;
                        if (iWs != null)
                        {
                            iWs.OverCapacity -= new Action<string, int, double>(HardwareInterface_OverCapacity);
                            iWs.OverCapacity += new Action<string, int, double>(HardwareInterface_OverCapacity);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns a scale overload or negative reading into a log entry and an event-log advisory.
        /// Negative weights are reported as Below Zero. The warning popup is left out on the
        /// door-open, issue, show and initial screens.
        /// </summary>
        private void HardwareInterface_OverCapacity(string id, int channel, double weight)
        {
            var cribBin = Machine.GetCribBin(id, channel);
            if (cribBin != null)
            {
                // Argument {3} is the status text and {2} the weight, so the status appears before
                // the weight in the message.
                var message = string.Format("Crib {0} Scale {1} {3} - Weight {2}", Machine.Crib, cribBin, weight, weight < 0 ? "Below Zero" : "Over Capacity");
                ATRLiteManager.Logger.Warn(message);
                EventLogger.Log(message, EventLogTypes.Advisory, "WEIGHSTATION", Machine.Crib.ToString());
                var screen = UIController.Global.ActiveScreen;
                if (!(screen is AfterOpenScreen) && !(screen is WhileOpenScreen) && !(screen is ShowScreen) && !(screen is InitialScreen)
                    && !(screen is IssueScreen))
                {
                    ATRLiteManager.Global.OnWarningMessage(message, MessageBoxButtons.OK, true);
                }
            }

        }
        /// <summary>
        /// Calibrates the weighstation using the weighstation APIs
        /// </summary>
        public bool Adjust(string cribBin, int newQuantity)
        {
            // Recalibrates from the current scale weight. A newQuantity of 0 asks the user to
            // empty the bin and then zeroes the scale. Any other quantity sets the unit weight to
            // total weight divided by quantity on both STATION records. In both cases the stored
            // last weight is re-read afterwards and the outcome is shown to the user.
            ProgressBarForm.ShowIndefinite("Scanning");
            ATRLiteManager.Logger.InfoFormat("Attempting to adjust crib-bin {0}", cribBin);
            bool retVal = false;

            WeighStationMachineInterface iWs = Machine.HardwareInterface as WeighStationMachineInterface;
            double totalWeight = iWs.GetWeight(cribBin, false);
            // An unusable reading aborts before any prompt, record change or result dialog.
            if (double.IsNaN(totalWeight) || totalWeight == double.MaxValue || totalWeight == double.MinValue)
            {
                ATRLiteManager.Logger.ErrorFormat("Strange total weight on crib-bin {0} = {1}",
                    cribBin, totalWeight);
                ATRLiteManager.Logger.Error("Unable to adjust station unit weight");
                ProgressBarForm.StopIndefinite();
                return false;
            }
            ProgressBarForm.StopIndefinite();
            ATRLiteManager.Logger.InfoFormat("Weight for crib-bin {0} retrieved: weight = {1}", cribBin, totalWeight);

            ValviVik.CribMaster.Data.STATION cribMasterItem = Csla.WORMapper.WORMapperBusinessBase<ValviVik.CribMaster.Data.STATION>.Get(cribBin);
            ValviVik.ATR.Data.STATION liteItem = Csla.WORMapper.WORMapperBusinessBase<ValviVik.ATR.Data.STATION>.Get(cribBin);

            int quantity = newQuantity;

            ATRLiteManager.Logger.InfoFormat("Bin quantity for crib-bin {0} retrieved: qty = {1}",
                cribBin, quantity);
            if (quantity == 0)
            {
                string prompt = string.Format(CommonResources.ATRMessage.Scale_bin_ID_0_Make_sure_all_items_are_removed_but_leave_the_container_on_the_scale_Press_OK_to_proceed, cribBin);
                if (UIController.Global.UserInteractionRequest(prompt, CommonResources.ATRMessage.Set_Scale_to_Zero, MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    ATRLiteManager.Logger.InfoFormat("Zeroing scale: crib-bin = {0}", cribBin);
                    ScaleCommand zero = new ScaleCommand(iWs.Port);
                    retVal = zero.ZeroScale(cribBin);
                }
                else
                {
                    retVal = false;
                }
            }
            else if (totalWeight == double.NaN || totalWeight == double.MinValue ||
                totalWeight == double.MaxValue || totalWeight <= .0001)
            {
                retVal = false;
                ATRLiteManager.Logger.ErrorFormat("Strange total weight on crib-bin {0} = {1}",
                    cribBin, totalWeight);
                ATRLiteManager.Logger.Error("Unable to adjust station unit weight");

            }
            else
            {
                // For example, 250.0 on the scale with 50 units gives a unit weight of 5.0.
                double newUnitWeight = totalWeight / quantity;
                // Below 0.0001 the method returns at once, without refreshing the stored weight or
                // showing the result dialog.
                if (newUnitWeight < .0001)
                {
                    // bringing the number too small will cause problems
                    ATRLiteManager.Global.OnErrorMessage(string.Format(CommonResources.ATRMessage.Unable_to_set_unit_weight_on_cribbin_0, cribBin),
                        string.Format(CommonResources.ATRMessage.Unable_to_set_unit_weight_on_cribbin_0_Unit_weight_of_1_is_too_small_Please_try_again, cribBin, newUnitWeight)
                        , MessageBoxButtons.OK, false);
                    return false;
                }
                ATRLiteManager.Logger.InfoFormat("New unit weight on crib-bin {0} = {1}", cribBin, newUnitWeight);
                // reset the item weights
                liteItem.UnitWeight = (decimal)newUnitWeight;
                cribMasterItem.UnitWeight = (decimal)newUnitWeight;
                try
                {
                    cribMasterItem = cribMasterItem.Save();
                    retVal = true;
                }
                catch (Exception ex)
                {
                    ATRLiteManager.Logger.Error("Unable to adjust station unit weight", ex);
                    retVal = false;
                }
            }

            // Re-reading after zeroing or calibration makes the next passive issue measure from
            // the post-adjustment weight, even when the adjustment failed.
            totalWeight = iWs.GetWeight(cribBin, false);
            liteItem.LastTransWeight = (decimal)totalWeight;
            liteItem.Save();

            string message = string.Empty;
            if (retVal)
            {
                if (quantity == 0)
                {
                    message = string.Format(CommonResources.ATRMessage.Bin_0_zeroed_successfully, cribBin);
                }
                else
                {
                    message = string.Format(CommonResources.ATRMessage.Bin_0_adjusted_successfully_New_unit_weight_1, cribBin, cribMasterItem.UnitWeight ?? 0.0m);
                }
            }
            else
            {
                if (quantity == 0)
                {
                    message = string.Format(CommonResources.ATRMessage.Unable_to_zero_bin_0_Please_try_again, cribBin);
                }
                else
                {
                    message = string.Format(CommonResources.ATRMessage.Unable_to_adjust_bin_0_Please_try_again, cribBin);
                }
            }
            string caption = retVal ? CommonResources.ATRMessage.Adjustment_successful : CommonResources.ATRMessage.Adjustment_failed;
            UIController.Global.UserInteractionRequest(message, caption, MessageBoxButtons.OK);
            return retVal;

        }

        #region Receive into Weighstation bin
        /// <summary>
        /// Used on the transfer-completion screen. For each bin, it finds the first transfer into
        /// that bin with a positive TsfQuantity and raises Received with whether one exists. When
        /// the local bin was empty and the user agrees, it recalibrates the unit weight from that
        /// quantity. It always returns true.
        /// </summary>
        private bool CompleteTransfers(List<string> bins)
        {
            if (UIController.Global.ActiveScreen is CompleteTransfersScreen)
            {
                var transList = (UIController.Global.ActiveScreen as CompleteTransfersScreen).GetTransfers().ToList();
                if (transList == null || transList.Count == 0)
                    return true;

                foreach (var bin in bins)
                {

                    TransferRequest tr = transList.Where(o => { return !string.IsNullOrEmpty(o.CribBinTo) && o.CribBinTo.Equals(bin); })
                        .Where(o => o.TsfQuantity > 0).FirstOrDefault();
                    if (tr == null || tr.TsfQuantity == 0)
                    {
                        OnReceive(bin, false);
                    }
                    else
                    {
                        OnReceive(bin, true);


                        if (RecalcUnitWeights(bin, tr.TsfQuantity))
                        {
                            Adjust(bin, tr.TsfQuantity);
                        }
                    }

                }
            }
            return true;
        }
        /// <summary>
        /// In CompleteTransfer mode, transfers are completed first. The receive-screen check still
        /// runs afterwards, whatever the mode. Received is raised once per purchase line whose
        /// CribBin equals the bin exactly and whose received quantity is positive. Bins with no
        /// such line raise nothing. AlternateCribBinForReceive is not considered here.
        /// </summary>
        public void Receive(List<string> bins, ReceiveModes mode)
        {
            if (bins == null || bins.Count == 0) return;
            if (mode == ReceiveModes.CompleteTransfer)
            {
                CompleteTransfers(bins);
            }
            if (UIController.Global.ActiveScreen is ReceiveScreen)
            {
                var items = (UIController.Global.ActiveScreen as ReceiveScreen).POList;
                if (items == null || items.Count == 0) return;
                foreach (var bin in bins)
                {
                    var binItems = from o in items
                                  where !string.IsNullOrEmpty(o.CribBin) && o.CribBin.Equals(bin)
                                  && o.RecdQuantity  > 0
                                  select o;

                    foreach (ReceiveOneItem roi in binItems)
                    {
                        if (roi != null && roi.RecdQuantity != 0)
                        {
                            OnReceive(bin, true);
                            if (RecalcUnitWeights(bin, roi.RecdQuantity))
                            {
                                Adjust(bin, roi.RecdQuantity);
                            }
                        }
                        else
                        {
                            OnReceive(bin, false);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The user is only asked when a positive quantity goes into a bin whose local quantity is
        /// 0 or unset. Then the whole scale weight belongs to the new stock; for example, 40 units
        /// on 200.0 gives 5.0 each. Any other case returns false without a prompt.
        /// </summary>
        private bool RecalcUnitWeights(string bin, int quantity)
        {
            if (quantity > 0 && Csla.WORMapper.WORMapperBusinessBase<ValviVik.ATR.Data.STATION>.GetField<int?>("BinQuantity", bin).GetValueOrDefault(0) == 0)
            {
                return (UIController.Global.UserInteractionRequest(
                 string.Format(CommonResources.ATRMessage.AskToRecalcUnitWeight, quantity, bin),
                 "", MessageBoxButtons.YesNo) ==
                                DialogResult.Yes);

            }
            return false;
        }
        /// <summary>
        /// Copies nothing and checks for subscribers before raising, so a helper with no listeners
        /// ignores receipts.
        /// </summary>
        private void OnReceive(string cribBin, bool success)
        {
            if (Received != null)
            {
                Received(cribBin, success);
            }
        }
        #endregion

        public WeighBinArgs GetBinArgs(string cribBin)
        {
            // Values come from the local STATION record through the nested class's GetVals
            // override.
            return new HelperWeighBinArgs(cribBin);
        }

        /// <summary>
        /// Fills the WeighBinArgs values for a crib-bin from the local STATION record and writes
        /// each value to the debug log.
        /// </summary>
        public class HelperWeighBinArgs : WeighBinArgs
        {
            public HelperWeighBinArgs(string cribBin)
                : base(cribBin)
            {

            }

            protected override void GetVals(string cribBin)
            {
                ValviVik.ATR.Data.STATION ltStation = Csla.WORMapper.WORMapperBusinessBase<ValviVik.ATR.Data.STATION>.Get(cribBin);

                if (ltStation != null)
                {
                    // Unit weights at or below 0.00000001, or a station with no item, give NaN,
                    // which makes weight comparisons such as the kit check come out false.
                    if (ltStation.UnitWeight > 0.00000001m && !string.IsNullOrEmpty(ltStation.Item))
                        SingleItemWeight = (double)ltStation.UnitWeight.Value;
                    else
                        SingleItemWeight = double.NaN;

                    // A missing last weight counts as 0, and a missing bin quantity below also
                    // counts as 0.
                    PrevBinWeight = (double)(ltStation.LastTransWeight ?? 0.0m);
                    MachineManager.OnDebugLogEvent(this,
                        string.Format("Previous bin weight from sdf: {0}", PrevBinWeight));

                    CurrentBinQty = ltStation.BinQuantity ?? 0;
                    MachineManager.OnDebugLogEvent(this,
                        string.Format("Current (pre-transaction) bin quantity from sdf: {0}",
                        CurrentBinQty));

                    DefaultQuantity = ltStation.EffectiveDefaultQty;
                    MachineManager.OnDebugLogEvent(this,
                        string.Format("Default issue quantity from sdf: {0}", DefaultQuantity));
                }
                else
                {
                    // When the station isn't found, the values keep whatever the base class set,
                    // and only a log entry is written.
                    MachineManager.OnLogEvent(this, string.Format("Unable to find cribbin {0} in local database", cribBin));
                }
            }

        }

    }
}
