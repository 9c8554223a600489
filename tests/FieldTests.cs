using System;
using System.Collections.Generic;
using System.Linq;
using BrireRa.Aeronautic;
using Xunit;

namespace BrireRa.Tests
{
    // A trapezoid wing measured the way the plug-in measures a craft: 5 m semispan, root chord
    // 4 m, tip chord 1.5 m, leading edge swept 40°; both halves 2 · 5 · (4 + 1.5) / 2 = 27.5 m².
    internal static class TestWing
    {
        public const double SemispanM = 5, AreaM2 = 27.5;

        public static void Build(out VaporAirframe airframe, out WingShape shape)
        {
            // On a 14 m body of 0.8 m radius, 10 t.
            var parts = new List<SurfacePolygon> { Half(1), Half(-1) };
            Assert.True(AirframeBuilder.Build(parts, 0, 14, 0.8, 0, 10000, out airframe, out shape));
            KspBaseline.Prepare(shape);
        }

        // One flat half in the canonical frame: x nose to tail, y up, z spanwise.
        private static SurfacePolygon Half(int side)
        {
            double tip = 6 + SemispanM * Math.Tan(40 * Math.PI / 180);
            return new SurfacePolygon
            {
                X = new[] { 6, tip, tip + 1.5, 10 },
                Y = new double[4], Z = new[] { 0, side * SemispanM, side * SemispanM, 0 },
                ThicknessM = 0.2, NormalY = 1,
            };
        }
    }

    public class VaporFieldModelTests
    {
        // High g at the field speed in humid air condenses; 1 g (like 0 g) is below the onset
        // offset and flies at zero lift; dry air never condenses.
        [Theory]
        [InlineData(0.8, 7.0, true)]
        [InlineData(0.8, 1.0, false)]
        [InlineData(0.0, 7.0, false)]
        public void FieldIsVisibleOnlyUnderLoadInMoistAir(double humidity, double loadG, bool visible)
        {
            TestWing.Build(out VaporAirframe airframe, out WingShape shape);
            // As in the driver, the last (here loaded) frame's state is reused.
            VaporState state = Fly(airframe, shape, humidity, loadG, Fly(airframe, shape, 0.8, 7, null));

            Assert.Equal(visible, state.Visible);
            // Level flight: a visible box spans both wings; an invisible one is empty, at 0.
            if (visible) Assert.True(state.BoundsMin[2] <= -shape.SemispanM && state.BoundsMax[2] >= shape.SemispanM);
            else Assert.Equal(new double[6], state.BoundsMin.Concat(state.BoundsMax));
        }

        [Fact]
        public void TheShockReadsTheMachNormalToTheHalfChordLine()
        {
            TestWing.Build(out VaporAirframe airframe, out WingShape shape);
            MoistAir air = MoistAir.FromAltitude(1000, 0.8, KspBaseline.OffsetK);
            var flight = new VaporFlight { AirspeedMPerS = 0.8 * air.SoundMPerS, AngleOfAttackRad = 0.1 };
            VaporField field = VaporFieldModel.Compute(airframe, flight, air, new VaporLook(), shape).Field;
            double cos = Math.Cos(Aerodynamics.SweepAt(airframe, .5));
            Assert.Equal(0.8 * cos, field.NormalMach, 9);
            Assert.Equal(cos * cos, field.Cos2Sweep, 9);
        }

        private static VaporState Fly(VaporAirframe airframe, WingShape shape, double humidity, double loadG, VaporState last)
        {
            MoistAir air = MoistAir.FromAltitude(1000, humidity, KspBaseline.OffsetK);
            VaporFlight flight = KspBaseline.Flight(airframe, air, loadG, 0, 0); // as the driver maps it
            return VaporFieldModel.Compute(airframe, flight, air, new VaporLook(), shape, true, last);
        }
    }

    public class MoistAirTests
    {
        // ISA: a 6.5 K/km lapse to 11 km, isothermal to 20 km, +1 K/km above.
        [Theory]
        [InlineData(0, 288.15, 101325, 1.2250)]
        [InlineData(5000, 255.65, 54020, 0.7361)]
        [InlineData(20000, 216.65, 5475, 0.0880)]
        [InlineData(32000, 228.65, 868.0, 0.0132)]
        public void StandardAtmosphereMatchesIsa(double altitudeM, double temperatureK, double pressurePa, double density)
        {
            MoistAir air = MoistAir.FromAltitude(altitudeM, 0); // dry, as ISA
            Assert.Equal(temperatureK, air.TemperatureK, 2);
            Assert.InRange(air.PressurePa / pressurePa, 0.999, 1.001);
            Assert.InRange(air.DensityKgPerM3 / density, 0.998, 1.002);
            Assert.Equal(Math.Sqrt(1.4 * 287.05 * temperatureK), air.SoundMPerS, 1);
        }

        [Fact]
        public void CeilingAndColdFloorAreClamped()
        {
            // Altitudes above 120 km read as 120 km.
            Atmosphere.Standard(120000, out double topT, out double topP);
            Atmosphere.Standard(200000, out double highT, out double highP);
            Assert.Equal((topT, topP), (highT, highP));
            // The offset warms the air, down to a 150 K floor.
            Assert.Equal(226.65, MoistAir.FromAltitude(11000, 0.5, 10).TemperatureK, 6);
            Assert.Equal(150, MoistAir.FromAltitude(11000, 0.5, -100).TemperatureK);
        }

        [Fact]
        public void SaturationGrowsWithTemperatureAndDewPointInvertsIt()
        {
            // Tabulated saturation over water: 611 Pa at 0 °C, 2339 Pa at 20 °C.
            Assert.InRange(Atmosphere.SaturationPressure(273.15), 610, 612);
            Assert.InRange(Atmosphere.SaturationPressure(293.15), 2310, 2370);
            double previous = 0;
            for (double t = 200; t <= 320; t += 5)
            {
                double e = Atmosphere.SaturationPressure(t);
                Assert.True(e > previous, $"not rising at {t} K");
                Assert.Equal(t, Atmosphere.DewPoint(e), 6);
                previous = e;
            }
        }

        [Fact]
        public void HumidityAddsVapourAndLightensTheAir()
        {
            MoistAir dry = MoistAir.FromState(300, 100000, 0);
            MoistAir half = MoistAir.FromState(300, 100000, 0.5);
            MoistAir full = MoistAir.FromState(300, 100000, 1.5);
            Assert.Equal(0.5 * Atmosphere.SaturationPressure(300), half.VapourPa, 6);
            // Humidity is clamped to saturation, where the dew point is the air temperature.
            Assert.Equal(300, full.DewPointK, 6);
            // Water vapour is lighter than dry air.
            Assert.True(full.DensityKgPerM3 < half.DensityKgPerM3 && half.DensityKgPerM3 < dry.DensityKgPerM3);
            // Vapour is capped at half the pressure.
            Assert.Equal(5000, MoistAir.FromState(350, 10000, 1).VapourPa);
        }
    }

    public class MoistAirCondensationTests
    {
        [Fact]
        public void CondensateReleasesLatentHeatIntoTheParcel()
        {
            MoistAir air = MoistAir.FromAltitude(0, 0.9, 10);
            MoistCondensation.Parcel parcel = MoistCondensation.Condensate(0.7, air);
            double dryK = air.TemperatureK * Math.Pow(0.7, Atmosphere.AirGasConstant / Atmosphere.AirCp);
            // Warmer than the dry adiabat by exactly the heat of the water condensed.
            Assert.True(parcel.Liquid > 0 && parcel.TemperatureK > dryK && parcel.TemperatureK < air.TemperatureK);
            Assert.Equal(Atmosphere.LatentHeat * parcel.Liquid, Atmosphere.AirCp * (parcel.TemperatureK - dryK), 3);
            // Water per m³ of the expanded parcel, at its own pressure and temperature.
            double density = 0.7 * air.PressurePa / (Atmosphere.AirGasConstant * parcel.TemperatureK);
            Assert.Equal(parcel.Liquid * density, parcel.WaterKgPerM3, 9);
        }

        [Fact]
        public void MoisterOrWarmerAirCondensesSoonerAndMore()
        {
            MoistAir damp = MoistAir.FromAltitude(0, 0.6), humid = MoistAir.FromAltitude(0, 0.9);
            MoistAir warm = MoistAir.FromAltitude(0, 0.9, 15), dry = MoistAir.FromAltitude(0, 0);
            Func<MoistAir, double> water = a => MoistCondensation.Condensate(0.8, a).WaterKgPerM3;
            Assert.True(water(humid) > water(damp) && water(warm) > water(humid));
            // Moister air condenses at a smaller pressure drop, dry air never. Back-to-back calls
            // at one temperature and pressure: the one-entry cache must key on the vapour.
            double dampDeficit = MoistCondensation.CondensingDeficit(damp, 1);
            double humidDeficit = MoistCondensation.CondensingDeficit(humid, 1);
            Assert.True(humidDeficit > 0 && humidDeficit < dampDeficit);
            Assert.Equal(1, MoistCondensation.CondensingDeficit(dry, 1));
        }

        // The moist edge is 1 + spread (at 0.9), held under saturation (0.99), never below the mean (1).
        [Theory]
        [InlineData(0.9)]
        [InlineData(0.99)]
        [InlineData(1.0)]
        public void TableIsOrderedAndBounded(double humidity)
        {
            MoistAir air = MoistAir.FromAltitude(1000, humidity, 5);
            var table = new float[512];
            MoistCondensation.Table(air, 0.06, table);
            // At most all the water saturated air holds, in g/m³.
            double most = 1000 * Atmosphere.MixingRatio(Atmosphere.SaturationPressure(air.TemperatureK), air.PressurePa)
                * air.PressurePa / (Atmosphere.AirGasConstant * air.TemperatureK);
            // Per texel: water at the dry, mean and moist edge, then cooling. From deep expansion
            // (ratio 0.3) to none (1) the cooling falls; the water per m³ may not, as air thins.
            for (int i = 0; i < 512; i += 4)
            {
                Assert.True(0 <= table[i] && table[i] <= table[i + 1] && table[i + 1] <= table[i + 2] && table[i + 2] <= most, $"texel {i / 4}");
                if (i > 0) Assert.True(table[i + 3] <= table[i - 1]);
            }
            // The dry edge holds less; without expansion no cooling, nor water even at the moist edge.
            Assert.True(table[0] < table[1] && table[510] == 0 && Math.Abs(table[511]) < 1e-3);
        }
    }

    public class AerodynamicsTests
    {
        private readonly MoistAir air = MoistAir.FromAltitude(0, 0.5);

        private double Load(VaporAirframe airframe, double speed, double alphaDeg)
        {
            var flight = new VaporFlight { AirspeedMPerS = speed, AngleOfAttackRad = alphaDeg * Math.PI / 180 };
            return Aerodynamics.State(airframe, flight, air).LoadFactor;
        }

        [Fact]
        public void LoadRisesWithIncidenceAndIsOddInIt()
        {
            TestWing.Build(out VaporAirframe airframe, out _);
            Assert.Equal(0, Load(airframe, 150, 0));
            double previous = 0;
            foreach (double alpha in new[] { 2.0, 5, 10, 15, 20 })
            {
                double load = Load(airframe, 150, alpha);
                Assert.True(load > previous, $"not rising at {alpha}°");
                // Nose-down incidence pulls the same load the other way.
                Assert.Equal(-load, Load(airframe, 150, -alpha), 9);
                previous = load;
            }
        }

        [Fact]
        public void LoadGrowsWithDynamicPressureAndFallsWithMass()
        {
            TestWing.Build(out VaporAirframe airframe, out _);
            double slow = Load(airframe, 50, 8), fast = Load(airframe, 100, 8);
            // Four times the dynamic pressure, a little more from compressibility at Mach 0.3.
            Assert.InRange(fast / slow, 4, 4.3);
            // No airspeed (or a negative one) gives no lift.
            Assert.Equal(0, Load(airframe, -50, 8));
            airframe.MassKg *= 1.5;
            Assert.Equal(fast / 1.5, Load(airframe, 100, 8), 9);
        }

        [Fact]
        public void PlanformMatchesTheMeasuredTrapezoid()
        {
            TestWing.Build(out VaporAirframe airframe, out _);
            // Within the measuring raster's resolution.
            Assert.InRange(Aerodynamics.PlanformOf(airframe).AreaM2 / TestWing.AreaM2, 0.97, 1.03);
        }
    }
}
