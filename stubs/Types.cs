// Stand-in of the host application: its value types (Length, Angle, Position) and job director.

using System;

namespace Rendario.Applications.Perseus.Base.Types
{
    public struct Length
    {
        public enum LengthUnit
        {
            Meter,
            Micrometer
        }

        private readonly double meters;

        public Length(double value, LengthUnit unit)
        {
            meters = unit == LengthUnit.Meter ? value : value / 1e6;
        }

        public double Meters { get { return meters; } }

        public double Micrometers { get { return meters * 1e6; } }

        public static Length FromMeters(double value) { return new Length(value, LengthUnit.Meter); }

        public static Length FromMicrometers(double value) { return new Length(value, LengthUnit.Micrometer); }

        public static Length operator +(Length a, Length b) { return FromMeters(a.meters + b.meters); }

        public static Length operator -(Length a, Length b) { return FromMeters(a.meters - b.meters); }

        public static Length operator *(Length a, double factor) { return FromMeters(a.meters * factor); }

        public static Length operator /(Length a, double divisor) { return FromMeters(a.meters / divisor); }

        public override string ToString() { return Math.Round(Micrometers, 3) + " µm"; }
    }

    public struct Angle
    {
        private readonly double degrees;

        private Angle(double degrees) { this.degrees = degrees; }

        public double Degrees { get { return degrees; } }

        public static Angle FromDegrees(double degrees) { return new Angle(degrees); }

        public static Angle operator +(Angle a, Angle b) { return new Angle(a.degrees + b.degrees); }

        public static Angle operator -(Angle a, Angle b) { return new Angle(a.degrees - b.degrees); }

        public override string ToString() { return Math.Round(degrees, 3) + "°"; }
    }

    public class Position
    {
        public Position(Length? x, Length? y, Length? z, Angle? r, Angle? at, Angle? bt)
        {
            X = x;
            Y = y;
            Z = z;
            R = r;
            AT = at;
            BT = bt;
        }

        public Length? X { get; private set; }
        public Length? Y { get; private set; }
        public Length? Z { get; private set; }
        public Angle? R { get; private set; }
        public Angle? AT { get; private set; }
        public Angle? BT { get; private set; }

        public override string ToString() { return "(" + X + ", " + Y + ")" + (R == null ? "" : " R " + R); }
    }
}

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    public enum JobState
    {
        Idle,
        Running
    }

    public interface IJobDirector
    {
        JobState State { get; }
        event EventHandler StateChanged;
    }

    public class JobDirector : IJobDirector
    {
        private JobState state;

        public JobState State
        {
            get { return state; }
            set
            {
                state = value;
                Console.WriteLine("[job] " + value);
                if (StateChanged != null) StateChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler StateChanged;
    }
}
