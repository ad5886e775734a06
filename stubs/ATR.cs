// Stand-in for the ATR kiosk program: its local bin table, its managers
// (connection, employee, pending transactions, download from CribMaster), its
// UI controller, screens and progress form, and its machine management.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Csla.WORMapper;
using log4net;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Controls;
using ValviVik.ATR.Data;
using ValviVik.ATR.MachineManagement;
using ValviVik.CribMaster.BOL.Managers;
using ValviVik.CribMaster.BOL.Managers.Receiving;
using ValviVik.CribMaster.Data.Util;

namespace ValviVik.ATR.Data
{
    public class STATION : WORMapperBusinessBase<STATION>
    {
        private decimal? _lastTransWeight = -1m;

        public string CribBin { get; set; }
        public string Item { get; set; }
        public int? BinQuantity { get; private set; }
        public decimal? UnitWeight { get; set; }
        public int? DefaultQty { get; set; }

        public decimal? LastTransWeight
        {
            get { return _lastTransWeight; }
            set { _lastTransWeight = value; }
        }

        public int EffectiveDefaultQty
        {
            get { return DefaultQty ?? 1; }
        }

        protected override string Key
        {
            get { return CribBin; }
        }

        public void SetBinQuantity(int quantity)
        {
            BinQuantity = quantity;
        }
    }
}

namespace ValviVik.ATR.BOL
{
    public class ATRLiteManager
    {
        private static readonly ATRLiteManager _global = new ATRLiteManager();
        private readonly List<PassiveIssueObject> _pendingTranses = new List<PassiveIssueObject>();

        public static readonly ILog Logger = LogManager.GetLogger(typeof(ATRLiteManager));

        public static bool Connected { get; set; }
        public static string DefaultEmployee { get; set; }

        public static ATRLiteManager Global
        {
            get { return _global; }
        }

        public string CurrentEmployee { get; set; }

        public static void SetDisconnected(Exception ex)
        {
            Connected = false;
            Logger.Error("Disconnected from CribMaster", ex);
        }

        public void ClearOutLoginValues()
        {
            CurrentEmployee = null;
            Csla.ApplicationContext.User = new GenericPrincipal(new GenericIdentity(string.Empty), new string[0]);
        }

        public DialogResult OnWarningMessage(string message, MessageBoxButtons buttons, bool modal)
        {
            return UIController.Global.UserInteractionRequest(message, "Warning", buttons, true);
        }

        public DialogResult OnErrorMessage(string caption, string message, MessageBoxButtons buttons, bool modal)
        {
            return UIController.Global.UserInteractionRequest(message, caption, buttons, true);
        }

        internal void AddPendingTrans(PassiveIssueObject trans)
        {
            lock (_pendingTranses)
            {
                _pendingTranses.Add(trans);
            }
        }

        public void SavePendingTranses(int crib, string employeeId)
        {
            SavePendingTranses(trans => Utilities.CribOf(trans.CribBin) == crib);
        }

        public void DoFullSyncAsync()
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                SavePendingTranses(trans => true);
                DataDownloader.GetStations();
            });
        }

        private void SavePendingTranses(Func<PassiveIssueObject, bool> match)
        {
            lock (_pendingTranses)
            {
                foreach (var trans in _pendingTranses.Where(match).ToList())
                {
                    var station = ValviVik.CribMaster.Data.STATION.Get(trans.CribBin);
                    station.BinQuantity = station.BinQuantity.GetValueOrDefault(0) - trans.Quantity;
                    station.Save();
                    _pendingTranses.Remove(trans);
                }
            }
        }
    }

    public class ATRLiteRFID
    {
        private static readonly ATRLiteRFID _globalManager = new ATRLiteRFID();

        public static ATRLiteRFID GlobalManager
        {
            get { return _globalManager; }
        }

        public bool StopTransaction { get; set; }
    }

    public class PassiveIssueManager
    {
        private readonly List<PassiveIssueObject> _issued = new List<PassiveIssueObject>();

        public static event Action<PassiveIssueManager> EndPassiveIssue;

        public List<PassiveIssueObject> Issued
        {
            get { return _issued; }
        }

        public void PassiveIssueManager_EndIssue(IPassiveIssue machine, IList<PassiveIssueObject> objects)
        {
            foreach (var issue in objects.Where(o => o.Quantity != 0))
            {
                var station = STATION.Get(issue.CribBin);
                station.SetBinQuantity(station.BinQuantity.GetValueOrDefault(0) - issue.Quantity);
                station.Save();
                _issued.Add(issue);
                ATRLiteManager.Global.AddPendingTrans(issue);
            }
        }

        public static void OnEndPassiveIssue(PassiveIssueManager manager)
        {
            var handler = EndPassiveIssue;
            if (handler != null)
                handler(manager);
        }
    }

    public static class DataDownloader
    {
        public static void GetStations()
        {
            foreach (var cribMasterStation in ValviVik.CribMaster.Data.STATION.GetList())
            {
                var station = STATION.Get(cribMasterStation.CribBin) ?? new STATION { CribBin = cribMasterStation.CribBin };
                station.Item = cribMasterStation.Item;
                station.SetBinQuantity(cribMasterStation.BinQuantity.GetValueOrDefault(0));
                station.UnitWeight = cribMasterStation.UnitWeight;
                station.Save();
            }
        }
    }

    public class UserManager
    {
        private static readonly UserManager _global = new UserManager();

        public static UserManager Global
        {
            get { return _global; }
        }

        public void SetWxPrincipal(bool admin)
        {
            var identity = new GenericIdentity(ATRLiteManager.Global.CurrentEmployee ?? string.Empty);
            Csla.ApplicationContext.User = admin ? new AdminPrincipal() : new GenericPrincipal(identity, new string[0]);
        }
    }
}

namespace ValviVik.ATR.Controls
{
    public class UIController
    {
        private static readonly UIController _global = new UIController();
        private Control _activeScreen;
        private SynchronizationContext _synchronizationContext;

        public enum States { Normal, WalkinKiosk }

        public static UIController Global
        {
            get { return _global; }
        }

        public States CurrentState { get; set; }

        public Func<string, string, MessageBoxButtons, bool, DialogResult> ShowMessage =
            (message, caption, buttons, warning) => MessageBox.Show(message, caption, buttons,
                warning ? MessageBoxIcon.Warning : MessageBoxIcon.None);

        public Control ActiveScreen
        {
            get { return _activeScreen; }
            set
            {
                _activeScreen = value;
                _synchronizationContext = SynchronizationContext.Current;
            }
        }

        public SynchronizationContext RequestSynchronizationContext()
        {
            return _synchronizationContext;
        }

        public DialogResult UserInteractionRequest(string message, string caption, MessageBoxButtons buttons, bool warning = false)
        {
            return ShowMessage(message, caption, buttons, warning);
        }
    }
}

namespace ValviVik.ATR.Controls.MessageBoxHelper
{
    public static class ProgressBarForm
    {
        private static Form _form;

        public static void ShowIndefinite(string text)
        {
            _form = new Form { Text = text, Width = 300, Height = 80 };
            _form.Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Dock = DockStyle.Fill });
            _form.Show();
        }

        public static void StopIndefinite()
        {
            if (_form != null)
                _form.Close();
            _form = null;
        }
    }
}

namespace ValviVik.ATR.Controls.Screens
{
    public class InitialScreen : UserControl { }

    public class StartupScreen : UserControl { }

    public class AfterOpenScreen : UserControl { }

    public class WhileOpenScreen : UserControl { }

    public class ShowScreen : UserControl { }

    public class IssueScreen : UserControl { }

    public class AdjustCountScreen : UserControl { }

    public class ReceiveScreen : UserControl
    {
        private readonly BindingList<ReceiveOneItem> _poList = new BindingList<ReceiveOneItem>();
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill };

        public ReceiveScreen()
        {
            _grid.DataSource = _poList;
            Controls.Add(_grid);
        }

        public BindingList<ReceiveOneItem> POList
        {
            get { return _poList; }
        }

        public void RefreshGrid()
        {
            _poList.ResetBindings();
        }
    }

    public class CompleteTransfersScreen : UserControl
    {
        private readonly List<TransferRequest> _transfers = TransferRequestList.GetList("TransferStatus={0}",
            "DateOrdered", (int)TransferStatus.Initiated);

        public CompleteTransfersScreen()
        {
            Controls.Add(new DataGridView { Dock = DockStyle.Fill, DataSource = _transfers });
        }

        public IEnumerable<TransferRequest> GetTransfers()
        {
            return _transfers;
        }
    }
}

namespace ValviVik.ATR.MachineManagement
{
    public interface IMachine
    {
        int Crib { get; }
    }

    public interface IPassiveIssue
    {
        event Action<IPassiveIssue, IList<PassiveIssueObject>> EndIssue;
    }

    public class PassiveIssueObject
    {
        public string CribBin { get; set; }
        public int Quantity { get; set; }
    }

    public class MachineManager
    {
        private static readonly MachineManager _globalManager = new MachineManager();

        public static MachineManager GlobalManager
        {
            get { return _globalManager; }
        }

        public IEnumerable<string> CribBinProvider(int crib)
        {
            return STATION.GetList().Where(s => Utilities.CribOf(s.CribBin) == crib).Select(s => s.CribBin);
        }

        public static void OnLogEvent(object sender, string message)
        {
            ATRLiteManager.Logger.Info(message);
        }

        public static void OnDebugLogEvent(object sender, string message)
        {
            ATRLiteManager.Logger.Debug(message);
        }
    }
}
