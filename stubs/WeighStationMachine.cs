// Stand-in for the WeighStationMachine driver: the helper's facade, its
// per-crib settings, the scale driver over a ScalePort and the weigh-station
// machines that turn weight changes into issues.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.Hardware.Hardware;
using ValviVik.ATR.MachineManagement.Hardware;
using ValviVik.ATR.MachineManagement;
using WeighStationMachine;

namespace WeighStationMachine
{
    public delegate void ReceiveReporter(string cribBin, bool success);

    public enum ReceiveModes { Receive, CompleteTransfer }

    public interface IWeighStationHelper
    {
        IWeighStation Machine { get; set; }
        void Initialize();
        WeighBinArgs GetBinArgs(string cribBin);
        int CompleteTransfer(string cribBin, int quantity, int tolerancePercent, bool satelliteOnly, bool initiatedOnly, out string errorMessage);
        bool Adjust(string cribBin, int newQuantity);
    }

    public interface IReceive
    {
        event ReceiveReporter Received;
        void Receive(List<string> bins, ReceiveModes mode);
    }

    public interface IWeighStation
    {
        int Crib { get; }
        object HardwareInterface { get; }
        bool CreateTransOnAllWeightChange { get; }
        event Action<string, double> WeightAdded;
        void OnEndIssue();
        string GetCribBin(string id, int channel);
    }

    public abstract class WeighBinArgs
    {
        protected WeighBinArgs(string cribBin)
        {
            GetVals(cribBin);
        }

        public double SingleItemWeight { get; set; }
        public double PrevBinWeight { get; set; }
        public int CurrentBinQty { get; set; }
        public int DefaultQuantity { get; set; }

        protected abstract void GetVals(string cribBin);
    }
}

namespace WeighStationMachine.Properties
{
    public sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings _default = new Settings();
        private static readonly Dictionary<string, Settings> _cribSettings = new Dictionary<string, Settings>();

        private Settings()
        {
        }

        private Settings(string settingsKey)
            : base(settingsKey)
        {
        }

        public static Settings Default
        {
            get { return _default; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool LogLightKits
        {
            get { return (bool)this["LogLightKits"]; }
            set { this["LogLightKits"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool RecordWeightGains
        {
            get { return (bool)this["RecordWeightGains"]; }
            set { this["RecordWeightGains"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IssueOnStartup
        {
            get { return (bool)this["IssueOnStartup"]; }
            set { this["IssueOnStartup"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string RestockEmployeeId
        {
            get { return (string)this["RestockEmployeeId"]; }
            set { this["RestockEmployeeId"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string DefaultReasonCode
        {
            get { return (string)this["DefaultReasonCode"]; }
            set { this["DefaultReasonCode"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0.95")]
        public string KitWeightThreshold
        {
            get { return (string)this["KitWeightThreshold"]; }
            set { this["KitWeightThreshold"] = value; }
        }

        public ApplicationSettingsBase GetCribSettings(int crib, Type machineType)
        {
            var key = string.Format("{0}_{1}", machineType.Name, crib);
            lock (_cribSettings)
            {
                Settings settings;
                if (!_cribSettings.TryGetValue(key, out settings))
                    _cribSettings[key] = settings = new Settings(key);
                return settings;
            }
        }
    }
}

namespace ValviVik.ATR.MachineManagement.Hardware
{
    public class WeighStationMachineInterface : IDoorSwitch
    {
        private readonly Dictionary<string, double> _lastReadings = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        public WeighStationMachineInterface(ScalePort port)
        {
            Port = port;
        }

        public event Action<string, int, double> OverCapacity;

        public ScalePort Port { get; private set; }

        public double GetWeight(string cribBin, bool lastReading)
        {
            double weight;
            lock (_lastReadings)
            {
                if (lastReading && _lastReadings.TryGetValue(cribBin, out weight))
                    return weight;
            }
            var scale = Port.GetScale(cribBin);
            weight = scale.Reading;
            lock (_lastReadings)
            {
                _lastReadings[cribBin] = weight;
            }
            var handler = OverCapacity;
            if ((weight > scale.Capacity || weight < 0) && handler != null)
                handler(scale.Id, scale.Channel, weight);
            return weight;
        }

        public double GetLastWeight(string cribBin)
        {
            return GetWeight(cribBin, true);
        }

        public bool IsDoorOpen()
        {
            return Port.DoorOpen;
        }
    }
}

namespace ValviVik.ATR.MachineManagement.MachineSpecificBL
{
    public class WeighStation : IWeighStation, IMachine, IPassiveIssue
    {
        private static readonly List<WeighStation> _stations = new List<WeighStation>();
        private readonly IWeighStationHelper _helper;

        public WeighStation(int crib, object hardwareInterface, IWeighStationHelper helper)
        {
            Crib = crib;
            HardwareInterface = hardwareInterface;
            _helper = helper;
            lock (_stations)
            {
                _stations.Add(this);
            }
            helper.Machine = this;
        }

        public event Action<string, double> WeightAdded;
        public event Action<IPassiveIssue, IList<PassiveIssueObject>> EndIssue;

        public int Crib { get; private set; }
        public object HardwareInterface { get; private set; }
        public bool CreateTransOnAllWeightChange { get; set; }

        private WeighStationMachineInterface Scales
        {
            get { return (WeighStationMachineInterface)HardwareInterface; }
        }

        public static bool IsScaleBin(string cribBin)
        {
            lock (_stations)
            {
                return _stations.Any(s => s.Scales.Port.GetScale(cribBin) != null);
            }
        }

        public string GetCribBin(string id, int channel)
        {
            return Scales.Port.GetCribBin(id, channel);
        }

        public void OnEndIssue()
        {
            var issues = new List<PassiveIssueObject>();
            foreach (var cribBin in Scales.Port.CribBins)
            {
                var weight = Scales.GetWeight(cribBin, false);
                var args = _helper.GetBinArgs(cribBin);
                if (weight == args.PrevBinWeight)
                    continue;
                bool weighedBefore = args.PrevBinWeight >= 0;
                int quantity = 0;
                if (weighedBefore && args.SingleItemWeight > 0)
                    quantity = (int)Math.Round((args.PrevBinWeight - weight) / args.SingleItemWeight);
                issues.Add(new PassiveIssueObject { CribBin = cribBin, Quantity = quantity });
                var weightAdded = WeightAdded;
                if (weighedBefore && weight > args.PrevBinWeight && weightAdded != null)
                    weightAdded(cribBin, weight - args.PrevBinWeight);
            }
            var endIssue = EndIssue;
            if (endIssue != null)
                endIssue(this, issues);
        }
    }

    public class FreeStock : WeighStation
    {
        public FreeStock(int crib, object hardwareInterface, IWeighStationHelper helper)
            : base(crib, hardwareInterface, helper)
        {
        }

        public bool HideTransactions { get; set; }
    }

    public class WalkInWeighStation : WeighStation
    {
        public WalkInWeighStation(int crib, object hardwareInterface, IWeighStationHelper helper)
            : base(crib, hardwareInterface, helper)
        {
        }
    }
}
