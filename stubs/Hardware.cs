// Stand-in for the scale hardware: the scale controller on the serial port,
// with a scale under each bin, and the door switch of the cabinet.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValviVik.ATR.Hardware
{
    public interface IDoorSwitch
    {
        bool IsDoorOpen();
    }
}

namespace ValviVik.ATR.Hardware.Hardware
{
    internal class Scale
    {
        public string CribBin { get; set; }
        public string Id { get; set; }
        public int Channel { get; set; }
        public double Capacity { get; set; }
        public double Load { get; set; }
        public double Tare { get; set; }

        public double Reading
        {
            get { return Load - Tare; }
        }
    }

    public class ScalePort
    {
        private readonly List<Scale> _scales = new List<Scale>();

        public bool DoorOpen { get; set; }

        public IEnumerable<string> CribBins
        {
            get { return _scales.Select(s => s.CribBin); }
        }

        public void AddScale(string cribBin, string id, int channel, double capacity)
        {
            _scales.Add(new Scale { CribBin = cribBin, Id = id, Channel = channel, Capacity = capacity });
        }

        internal Scale GetScale(string cribBin)
        {
            return _scales.FirstOrDefault(s => string.Equals(s.CribBin, cribBin, StringComparison.OrdinalIgnoreCase));
        }

        public string GetCribBin(string id, int channel)
        {
            return _scales.Where(s => s.Id == id && s.Channel == channel).Select(s => s.CribBin).FirstOrDefault();
        }

        public void SetLoad(string cribBin, double weight)
        {
            GetScale(cribBin).Load = weight;
        }

        public bool Zero(string cribBin)
        {
            var scale = GetScale(cribBin);
            if (scale == null)
                return false;
            scale.Tare = scale.Load;
            return true;
        }
    }

    public class ScaleCommand
    {
        private readonly ScalePort _port;

        public ScaleCommand(ScalePort port)
        {
            _port = port;
        }

        public bool ZeroScale(string cribBin)
        {
            return _port.Zero(cribBin);
        }
    }
}
