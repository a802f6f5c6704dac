/*
 * Builds a physically consistent `SimulationProjectDto`, runs it through
 * `SubwooferPhysicsApi.Simulate`, and checks the response points, the diagnostics and the
 * exceptions thrown for bad input. `Project` derives the driver's Thiele/Small values from one set
 * of physical values, so the tests can push a single value out of line and expect exactly the
 * matching warning. Each call returns a new object, so tests mutate it freely. Responses are
 * compared against a reference run of the same project, or against simple physics: box roll-off,
 * Helmholtz tuning, filter slopes and voltage division.
 */
using System;
using System.Linq;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.UnityAdapter;
using Xunit;

namespace SubwooferPhysics.Tests;

/// <summary>Job L1: a design goes through SubwooferPhysicsApi.Simulate and comes back as response points.</summary>
public class SimulationApiTests
{
    /// <summary>
    /// Air density in kg/m³ and speed of sound in m/s, used to derive Vas and the expected reflex
    /// tuning.
    /// </summary>
    private const double Rho = 1.2041, C = 343.2;
    /// <summary>
    /// One instance is shared by every test, so each `Simulate` call must stand on its own.
    /// </summary>
    private static readonly SubwooferPhysicsApi Api = new();

    /// <summary>A driver whose T/S values agree with each other (Fs 30 Hz, Mms 150 g, Bl 15, Re 4).</summary>
    internal static SimulationProjectDto Project(string kind = "sealed", string portShape = "circular")
    {
        // `w` is the angular resonance: 2π·30 ≈ 188.5 rad/s.
        double fs = 30, mms = 0.15, sd = 0.05, re = 4, bl = 15, qms = 5, w = 2 * Math.PI * fs;
        // From Fs = 1/(2π√(Mms·Cms)): Cms = 1/(188.5²·0.15) ≈ 1.88e-4 m/N. Qes = w·Mms·Re/Bl² =
        // 188.5·0.15·4/225 ≈ 0.503.
        double cms = 1 / (w * w * mms), qes = w * mms * re / (bl * bl);
        // Qts works out to 5·0.503/5.503 ≈ 0.457, Vas = ρc²Sd²Cms ≈ 0.066 m³ and Rms = 28.3/5 ≈
        // 5.65 N·s/m. The circular radius √(0.008/π) ≈ 0.050 m gives the same 0.008 m² area as the
        // 0.16 × 0.05 m slot. The grid has 60 tenth-octave points from 10 Hz to 10·2^5.9 ≈ 299 Hz.
        return new SimulationProjectDto
        {
            SchemaVersion = "1.0",
            Driver = new DriverDto
            {
                Id = "test", Manufacturer = "Test", Model = "T12",
                Provenance = new ProvenanceDto { Kind = "datasheet", Reference = "test", ObservedAtIso8601 = "2026-01-01T00:00:00Z" },
                FsHz = fs, ReOhm = re, LeHenry = 0.002, Qms = qms, Qes = qes, Qts = qms * qes / (qms + qes),
                VasCubicMeter = Rho * C * C * sd * sd * cms, SdSquareMeter = sd, MmsKilogram = mms, CmsMeterPerNewton = cms,
                RmsNewtonSecondPerMeter = w * mms / qms, BlNewtonPerAmpere = bl, XmaxMeter = 0.02,
                CoilCount = 1, ResistancePerCoilOhm = re, InductancePerCoilHenry = 0.002, ForceFactorPerCoilNewtonPerAmpere = bl, CoilConnection = "series",
            },
            Enclosure = new EnclosureDto
            {
                Kind = kind, NetVolumeCubicMeter = 0.06, Qa = 100, Ql = 20, Qp = 50, PortShape = portShape, RadiatorOrPortCount = 1,
                PortRadiusMeter = Math.Sqrt(0.008 / Math.PI), PortWidthMeter = 0.16, PortHeightMeter = 0.05, PortEffectiveLengthMeter = 0.4,
                RadiatorMovingMassKilogram = 0.3, RadiatorComplianceMeterPerNewton = 3e-4, RadiatorMechanicalResistanceNewtonSecondPerMeter = 2,
                RadiatorAreaSquareMeter = 0.05, RadiatorXmaxMeter = 0.03,
            },
            Wiring = new WiringDto { SeriesDrivers = 1, ParallelBranches = 1 },
            Amplifier = new AmplifierDto { OpenCircuitVoltageRms = 2.83, SourceResistanceOhm = 0 },
            FrequenciesHz = Enumerable.Range(0, 60).Select(i => 10 * Math.Pow(2, i / 10.0)).ToArray(),
        };
    }

    /// <summary>
    /// Picks the grid point nearest to `hz`; for anything above about 299 Hz, such as 320, 640 or
    /// 1000, that is the top point.
    /// </summary>
    private static double Spl(SimulationResultDto r, double hz) => r.Points.OrderBy(p => Math.Abs(p.FrequencyHz - hz)).First().SplDb;

    [Fact]
    public void SealedDesignIsSimulatedWithAllResponseValuesAndNoWarnings()
    {
        var result = Api.Simulate(Project());

        // The model version is pinned, so any change to it must update this test.
        Assert.Equal("0.1.0", result.ModelVersion);
        Assert.NotEmpty(result.Assumptions);
        Assert.Empty(result.Diagnostics);
        Assert.Equal(60, result.Points.Length);
        // The real part of the impedance must never fall below the 4 Ω coil resistance, allowing
        // only rounding; excursion must be positive, and phase and group delay finite.
        Assert.All(result.Points, p => Assert.True(p.ImpedanceRealOhm >= 4 - 1e-9 && p.ConeExcursionPeakMeter > 0 && double.IsFinite(p.PhaseDegrees) && double.IsFinite(p.GroupDelaySecond)));
        // Above resonance a sealed box is flat within a few dB; far below it falls at 12 dB/octave.
        Assert.InRange(Spl(result, 160) - Spl(result, 320), -3, 3);
        // 10 to 20 Hz is one octave, so about −12 dB is expected, accepted between −13 and −10.
        Assert.InRange(Spl(result, 10) - Spl(result, 20), -13, -10);
    }

    [Fact]
    public void EachEnclosureKindLoadsTheDriverItsOwnWay()
    {
        var baffle = Api.Simulate(Project("infinite-baffle"));
        var sealedBox = Api.Simulate(Project("sealed"));
        var reflex = Api.Simulate(Project("bass-reflex"));
        var radiator = Api.Simulate(Project("passive-radiator"));

        // Free-air impedance peaks at Fs; the box stiffens the cone and raises the peak.
        double Peak(SimulationResultDto r) => r.Points.OrderByDescending(p => p.ImpedanceRealOhm).First().FrequencyHz;
        // Fs is 30 Hz; the window allows for the tenth-octave grid step around it.
        Assert.InRange(Peak(baffle), 28, 32);
        Assert.True(Peak(sealedBox) > 35);
        // Only the vented box moves air in a port, only the radiator box moves a radiator.
        Assert.All(baffle.Points.Concat(sealedBox.Points).Concat(radiator.Points), p => Assert.Equal(0, p.PortVelocityRmsMeterPerSecond));
        // Ports and radiators are exact zeros where they do not exist, so `Assert.Equal(0, …)`
        // compares without a tolerance.
        Assert.Contains(reflex.Points, p => p.PortVelocityRmsMeterPerSecond > 1);
        Assert.All(reflex.Points, p => Assert.Equal(0, p.PassiveRadiatorExcursionPeakMeter));
        Assert.Contains(radiator.Points, p => p.PassiveRadiatorExcursionPeakMeter > 1e-4);
        // At the Helmholtz tuning, the port unloads the cone: excursion is far below the sealed box's.
        double tuning = C / (2 * Math.PI) * Math.Sqrt(0.008 / (0.06 * 0.4));
        // Tuning is 54.62·√(0.008/0.024) ≈ 31.5 Hz; the nearest grid point is 10·2^1.7 ≈ 32.5 Hz,
        // closer than 30.3 Hz.
        var atTuning = reflex.Points.OrderBy(p => Math.Abs(p.FrequencyHz - tuning)).First();
        // Both runs share the same frequency array, so exact equality finds the matching point.
        var sealedAtTuning = sealedBox.Points.First(p => p.FrequencyHz == atTuning.FrequencyHz);
        Assert.True(atTuning.ConeExcursionPeakMeter < sealedAtTuning.ConeExcursionPeakMeter / 3);
    }

    [Fact]
    public void PortShapesWithTheSameAreaTuneAlike()
    {
        var circular = Api.Simulate(Project("bass-reflex", "circular"));
        // The padded, capitalised name must still be read as a slot port.
        var slot = Api.Simulate(Project("bass-reflex", " Slot "));
        var rectangular = Api.Simulate(Project("bass-reflex", "rectangular"));

        for (int i = 0; i < circular.Points.Length; i++)
        {
            // Equal area and length must give the same SPL to 6 decimals and the same port
            // velocity to 9.
            Assert.Equal(circular.Points[i].SplDb, slot.Points[i].SplDb, 6);
            Assert.Equal(slot.Points[i].PortVelocityRmsMeterPerSecond, rectangular.Points[i].PortVelocityRmsMeterPerSecond, 9);
        }
    }

    private static SimulationResultDto WithFilters(params DspFilterDto[] filters)
    {
        var project = Project("infinite-baffle");
        // A 48 kHz DSP chain on the infinite baffle, so only the filters separate the filtered run
        // from the plain one.
        project.Dsp = new DspDto { SampleRateHz = 48000, Filters = filters };
        return Api.Simulate(project);
    }

    [Theory]
    [InlineData("high-pass", 1)]
    [InlineData("high-pass", 2)]
    [InlineData("high-pass", 3)]
    [InlineData("low-pass", 4)]
    public void PassFiltersCutAtSixDecibelsPerOctavePerOrder(string kind, int order)
    {
        // An empty filter list is the reference the filtered run is measured against.
        var plain = WithFilters();
        var filtered = WithFilters(new DspFilterDto { Kind = kind, FrequencyHz = kind == "high-pass" ? 80 : 40, Q = 0.7071, Order = order });

        // High-pass at 80 Hz: the pass point 640 falls on the top point near 299 Hz and the stop
        // point 20 Hz is two octaves down. Low-pass at 40 Hz: 10 Hz is two octaves below and 160
        // Hz two octaves above.
        double pass = kind == "high-pass" ? 640 : 10, stop = kind == "high-pass" ? 20 : 160;
        // The passband may lose at most 0.3 dB and gain at most 0.1 dB.
        Assert.InRange(Spl(filtered, pass) - Spl(plain, pass), -0.3, 0.1);
        // Two octaves into the stop band a Butterworth filter of order n is down about 12·n dB.
        Assert.InRange(Spl(filtered, stop) - Spl(plain, stop), -12.5 * order, -11 * order);
    }

    [Fact]
    public void EqualiserSectionsShapeTheResponseWhereTheySit()
    {
        var plain = WithFilters();
        // `Change` is filtered minus plain at the nearest grid point.
        double Change(SimulationResultDto r, double hz) => Spl(r, hz) - Spl(plain, hz);

        var peak = WithFilters(new DspFilterDto { Kind = "peaking-eq", FrequencyHz = 40, Q = 2, GainDb = 6 });
        // A +6 dB peak at 40 Hz with Q 2 must reach nearly its full gain at the centre and leave
        // the top of the grid within 0.2 dB.
        Assert.InRange(Change(peak, 40), 5.5, 6.1);
        Assert.InRange(Change(peak, 320), -0.2, 0.2);

        var lowShelf = WithFilters(new DspFilterDto { Kind = "low-shelf", FrequencyHz = 100, Q = 0.7071, GainDb = -6 });
        // A −6 dB low shelf at 100 Hz is fully cut at 10 Hz and flat at the top of the grid.
        Assert.InRange(Change(lowShelf, 10), -6.1, -5.5);
        Assert.InRange(Change(lowShelf, 1000), -0.2, 0.2);

        var highShelf = WithFilters(new DspFilterDto { Kind = "high-shelf", FrequencyHz = 100, Q = 0.7071, GainDb = 4 });
        Assert.InRange(Change(highShelf, 10), -0.2, 0.2);
        Assert.InRange(Change(highShelf, 1000), 3.7, 4.1);

        var gain = WithFilters(new DspFilterDto { Kind = "gain", GainDb = 6 });
        // 20·log10(10^(6/20)) is exactly 6, so the plain gain must raise every point by 6 dB.
        Assert.All(gain.Points, p => Assert.Equal(20 * Math.Log10(Math.Pow(10, 6 / 20.0)), p.SplDb - Spl(plain, p.FrequencyHz), 6));
    }

    [Fact]
    public void InvalidFiltersAreRefused()
    {
        // xUnit's `Assert.Throws` matches the exact type: values out of range must throw
        // `ArgumentOutOfRangeException`, namely order 5, Q 0 and a 301 dB gain.
        Assert.Throws<ArgumentOutOfRangeException>(() => WithFilters(new DspFilterDto { Kind = "high-pass", FrequencyHz = 30, Q = 0.7, Order = 5 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => WithFilters(new DspFilterDto { Kind = "peaking-eq", FrequencyHz = 30, Q = 0, GainDb = 3 }));
        Assert.Throws<ArgumentOutOfRangeException>(() => WithFilters(new DspFilterDto { Kind = "gain", GainDb = 301 }));
    }

    [Fact]
    public void UnknownNamesAndSchemaVersionsAreRejected()
    {
        // The schema version must match "1.0" exactly: an extra digit, a leading space or null all
        // throw `NotSupportedException`.
        foreach (var version in new[] { "1.00", " 1.0", null })
        {
            var project = Project();
            project.SchemaVersion = version;
            Assert.Throws<NotSupportedException>(() => Api.Simulate(project));
        }

        var kind = Project("horn");
        Assert.Contains("Unknown enclosure kind", Assert.Throws<ArgumentException>(() => Api.Simulate(kind)).Message);
        var shape = Project("bass-reflex", "triangle");
        Assert.Contains("Unknown port shape", Assert.Throws<ArgumentException>(() => Api.Simulate(shape)).Message);
        var coils = Project();
        coils.Driver.CoilConnection = "star";
        Assert.Contains("Unknown coil connection", Assert.Throws<ArgumentException>(() => Api.Simulate(coils)).Message);
        var filter = Project();
        // Filter kinds are checked by name, so an unknown "notch" fails even with no frequency
        // set.
        filter.Dsp = new DspDto { SampleRateHz = 48000, Filters = new[] { new DspFilterDto { Kind = "notch" } } };
        Assert.Contains("Unknown filter kind", Assert.Throws<ArgumentException>(() => Api.Simulate(filter)).Message);
    }

    [Theory]
    [InlineData("frequencies", "strictly increasing")]
    [InlineData("single", "two frequency points")]
    [InlineData("volume", "Volume must be finite and positive")]
    [InlineData("wiring", "wiring counts must be positive")]
    [InlineData("voltage", "Source voltage")]
    [InlineData("fs", "Fs must be finite and greater than zero")]
    public void InvalidRequestsAreRejectedBeforeSolving(string fault, string message)
    {
        // Each case breaks one value of an otherwise valid project; the message must name that
        // value.
        var project = Project();
        switch (fault)
        {
            // 40 followed by 30 breaks strict ordering; a single point is too few.
            case "frequencies": project.FrequenciesHz = new[] { 20.0, 40, 30 }; break;
            case "single": project.FrequenciesHz = new[] { 20.0 }; break;
            case "volume": project.Enclosure.NetVolumeCubicMeter = 0; break;
            case "wiring": project.Wiring.ParallelBranches = 0; break;
            case "voltage": project.Amplifier.OpenCircuitVoltageRms = double.NaN; break;
            case "fs": project.Driver.FsHz = -30; break;
        }
        Assert.Contains(message, Assert.Throws<ArgumentException>(() => Api.Simulate(project)).Message);
    }

    [Fact]
    public void InconsistentThieleSmallValuesAreWarnedAboutButStillSimulated()
    {
        var project = Project();
        // Fs +10 %, Qts −10 % and a 2 Ω coil against Re 4 Ω each break one relation; Vas does not
        // depend on Fs, so TS_VAS must stay silent.
        project.Driver.FsHz *= 1.1;
        project.Driver.Qts *= 0.9;
        project.Driver.ResistancePerCoilOhm = 2;

        var result = Api.Simulate(project);

        Assert.NotEmpty(result.Points);
        var codes = result.Diagnostics.Where(d => d.Severity == "warning").Select(d => d.Code).ToArray();
        Assert.Contains("TS_FS", codes);
        Assert.Contains("TS_QTS", codes);
        Assert.Contains("TS_RE_COILS", codes);
        Assert.DoesNotContain("TS_VAS", codes);
        // The result stays valid despite the warnings.
        Assert.True(SimulationResultDto.IsValid(result));
    }

    [Fact]
    public void ExcursionBeyondXmaxIsWarnedOnlyWhereAnXmaxIsGiven()
    {
        var loud = Project("passive-radiator");
        // 40 V against 1 mm limits drives both the cone and the radiator past Xmax.
        loud.Amplifier.OpenCircuitVoltageRms = 40;
        loud.Driver.XmaxMeter = 0.001;
        loud.Enclosure.RadiatorXmaxMeter = 0.001;
        var codes = Api.Simulate(loud).Diagnostics.Select(d => d.Code).ToArray();
        Assert.Contains("LIMIT_XMAX", codes);
        Assert.Contains("LIMIT_PR_XMAX", codes);

        // With no Xmax given, the same loud run raises no diagnostic at all.
        loud.Driver.XmaxMeter = null;
        loud.Enclosure.RadiatorXmaxMeter = null;
        Assert.Empty(Api.Simulate(loud).Diagnostics);
    }

    [Fact]
    public void WiringAndAmplifierScaleTheLoadAndTheDrive()
    {
        var single = Api.Simulate(Project());
        var series = Project();
        series.Wiring.SeriesDrivers = 2;
        var dual = Project();
        dual.Driver.CoilCount = 2;
        dual.Driver.ResistancePerCoilOhm = 8;
        dual.Driver.CoilConnection = "parallel";
        var source = Project();
        source.Amplifier.SourceResistanceOhm = 4;

        // Compared at the top grid point: two drivers in series double the impedance.
        Assert.Equal(2 * single.Points[^1].ImpedanceRealOhm, Api.Simulate(series).Points[^1].ImpedanceRealOhm, 2);
        // Two 8 Ω coils in parallel make 4 Ω, the same load as the single-coil driver.
        Assert.Equal(single.Points[^1].ImpedanceRealOhm, Api.Simulate(dual).Points[^1].ImpedanceRealOhm, 6);
        // The source resistance divides the voltage with the input impedance at every frequency.
        var divided = Api.Simulate(source);
        // Expected change is 20·log10(|Z|/|Z+4|); for a purely resistive Z of 4 Ω that is
        // 20·log10(0.5) ≈ −6.02 dB.
        Assert.All(single.Points.Zip(divided.Points), x => Assert.Equal(
            20 * Math.Log10(new System.Numerics.Complex(x.First.ImpedanceRealOhm, x.First.ImpedanceImaginaryOhm).Magnitude / new System.Numerics.Complex(x.First.ImpedanceRealOhm + 4, x.First.ImpedanceImaginaryOhm).Magnitude),
            x.Second.SplDb - x.First.SplDb, 6));
    }
}
