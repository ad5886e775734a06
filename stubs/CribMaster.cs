// Stand-in for the CribMaster server's business layer: its bin and transfer
// tables, transfers, bin-quantity adjustments, global settings and event log.
using System;
using System.Collections.Generic;
using System.Linq;
using Csla;
using Csla.Rules;
using Csla.WORMapper;
using log4net;
using ValviVik.CribMaster.BOL.Managers;
using ValviVik.CribMaster.Data.Util;

namespace ValviVik.CribMaster.Data
{
    public class STATION : WORMapperBusinessBase<STATION>
    {
        public string CribBin { get; set; }
        public string Item { get; set; }
        public int? BinQuantity { get; set; }
        public decimal? UnitWeight { get; set; }
        public BinQuantityChanger BinQuantityChanger { get; set; }

        protected override string Key
        {
            get { return CribBin; }
        }

        public override STATION Save()
        {
            if (BinQuantityChanger != null)
                BinQuantity = BinQuantityChanger.NewBinQuantity;
            BinQuantityChanger = null;
            return base.Save();
        }
    }
}

namespace ValviVik.CribMaster.Data.Util
{
    public enum TransferStatus { Initiated, Completed }

    public enum TransferType { Standard, Satellite }

    public static class Utilities
    {
        public static int CribOf(string cribBin)
        {
            return int.Parse(cribBin.Split('-')[0]);
        }
    }
}

namespace ValviVik.CribMaster.BOL.Managers
{
    using ValviVik.CribMaster.Data;

    public class TransferRequest : WORMapperBusinessBase<TransferRequest>
    {
        public int Id { get; set; }
        public string CribBinFrom { get; set; }
        public string CribBinTo { get; set; }
        public int Quantity { get; set; }
        public int TsfQuantity { get; set; }
        public TransferType TransferType { get; set; }
        public TransferStatus TransferStatus { get; set; }
        public DateTime DateOrdered { get; set; }
        public string ErrorMessage { get; set; }

        protected override string Key
        {
            get { return Id.ToString(); }
        }
    }

    public static class TransferRequestList
    {
        public static List<TransferRequest> GetList(string criteria, string orderBy, params object[] args)
        {
            var terms = string.Format(criteria, args).Split(new[] { " AND " }, StringSplitOptions.None).Select(term => term.Split('='));
            return TransferRequest.GetList()
                .Where(row => terms.All(term => string.Equals(ValueOf(row, term[0]), term[1], StringComparison.OrdinalIgnoreCase)))
                .OrderBy(row => typeof(TransferRequest).GetProperty(orderBy).GetValue(row, null)).ToList();
        }

        private static string ValueOf(TransferRequest row, string field)
        {
            var value = typeof(TransferRequest).GetProperty(field).GetValue(row, null);
            return Convert.ToString(value is Enum ? Convert.ToInt32(value) : value);
        }
    }

    public class TransferManager
    {
        private readonly List<TransferRequest> _transferList = new List<TransferRequest>();

        public List<TransferRequest> TransferList
        {
            get { return _transferList; }
        }

        public static TransferManager Create()
        {
            return new TransferManager();
        }

        public void AddTransfer(TransferRequest transfer)
        {
            _transferList.Add(transfer);
        }

        public TransferManager Save()
        {
            foreach (var transfer in _transferList)
            {
                if (ApplicationContext.User == null || !ApplicationContext.User.Identity.IsAuthenticated)
                {
                    transfer.ErrorMessage = "The user is not authenticated";
                    continue;
                }
                Move(transfer.CribBinTo, transfer.TsfQuantity);
                if (!string.IsNullOrEmpty(transfer.CribBinFrom))
                    Move(transfer.CribBinFrom, -transfer.TsfQuantity);
                transfer.TransferStatus = TransferStatus.Completed;
                transfer.Save();
            }
            return this;
        }

        private static void Move(string cribBin, int quantity)
        {
            var station = STATION.Get(cribBin);
            station.BinQuantity = station.BinQuantity.GetValueOrDefault(0) + quantity;
            station.Save();
        }
    }

    public class BinQuantityChanger
    {
        private STATION _station;

        public int OldBinQuantity { get; private set; }
        public int NewBinQuantity { get; set; }
        public string EmployeeId { get; set; }
        public string ReasonCode { get; set; }
        public InventoryManager.CountFlags CountOptions { get; set; }

        public BrokenRulesCollection BrokenRulesCollection
        {
            get
            {
                var rules = new BrokenRulesCollection();
                if (NewBinQuantity < 0)
                    rules.Add(string.Format("Bin {0} cannot hold less than zero", _station.CribBin));
                return rules;
            }
        }

        public static BinQuantityChanger Create(STATION station)
        {
            int quantity = station.BinQuantity.GetValueOrDefault(0);
            return new BinQuantityChanger { _station = station, OldBinQuantity = quantity, NewBinQuantity = quantity };
        }

        public BinQuantityChanger Save()
        {
            if (BrokenRulesCollection.ErrorCount > 0)
                throw new InvalidOperationException(BrokenRulesCollection[0]);
            _station.BinQuantityChanger = this;
            _station.Save();
            return this;
        }
    }

    public static class InventoryManager
    {
        [Flags]
        public enum CountFlags { UpdateUsage = 1 }
    }
}

namespace ValviVik.CribMaster.BOL.Managers.Receiving
{
    public class ReceiveOneItem
    {
        public string CribBin { get; set; }
        public string AlternateCribBinForReceive { get; set; }
        public int RecdQuantity { get; set; }
    }
}

namespace ValviVik.CribMaster.BLLib
{
    public enum EventLogTypes { Detail, Advisory }

    public static class GlobalSettingsCache
    {
        private static readonly Dictionary<string, object> _settings = new Dictionary<string, object>();

        public static T Get<T>(string section, string key, T defaultValue)
        {
            object value;
            lock (_settings)
            {
                return _settings.TryGetValue(section + "/" + key, out value) ? (T)value : defaultValue;
            }
        }

        public static void Set(string section, string key, object value)
        {
            lock (_settings)
            {
                _settings[section + "/" + key] = value;
            }
        }
    }

    public static class EventLogger
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(EventLogger));
        private static readonly List<string> _entries = new List<string>();

        public static string[] Entries
        {
            get
            {
                lock (_entries)
                {
                    return _entries.ToArray();
                }
            }
        }

        public static void Log(string format, EventLogTypes type, string category, string key, params object[] args)
        {
            var entry = string.Format("{0} {1} {2}: {3}", type, category, key, string.Format(format, args));
            lock (_entries)
            {
                _entries.Add(entry);
            }
            _log.Info(entry);
        }
    }
}
