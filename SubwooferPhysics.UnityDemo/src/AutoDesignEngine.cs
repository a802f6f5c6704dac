/*
 * Searches for a bass-reflex enclosure design for the active project at a chosen power per driver.
 * TryPreset checks the active driver inputs against a verified database record and yields an
 * AutoDesignSpec with the rated power, the coil impedance and the displacement state. Voltage
 * turns that spec and a wattage into an amplifier voltage. Search runs a coarse log-spaced grid
 * over net volume, tuning and total port area, and then refines twice around the best candidates.
 * It then builds full projects for the ranked candidates with FitGeometry and keeps the best one
 * that passes the excursion and port-velocity Limits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.UnityAdapter;
using UnityEngine;

namespace SubwooferPhysics.UnityDemo
{
    public static class AutoDesignEngine
    {
        /// <summary>
        /// Peak port air speed as a fraction of SoundSpeed: Limits allows at most 0.05 × 343.2 ≈
        /// 17.2 m/s. Search also uses the same number as its score margin when it stops walking the
        /// candidates.
        /// </summary>
        public const double MaximumPeakMach = .05;
        const double SoundSpeed = 343.2;
        /// <summary>
        /// Search accepts only these exact, case-sensitive strings.
        /// </summary>
        public static readonly string[] Goals = { "Deep Bass", "SPL", "Compact" };
        /// <summary>
        /// Rebuilds the project the record would import and compares it field by field. Any
        /// mismatch or thrown exception returns false with a reason and a null spec.
        /// </summary>
        public static bool TryPreset(SubwooferProjectFile p, DriverDatabaseRecord r, out AutoDesignSpec spec, out string reason)
        {
            spec = null; reason = "Select a complete, verified acoustic preset.";
            // The record needs published inputs, a positive finite RMS power, a positive finite
            // coil impedance and a power source link.
            if (r == null || !r.PublishedInputsReady || !Positive(r.confirmed_rms_w) || !Positive(r.coil_impedance_ohm) || string.IsNullOrWhiteSpace(r.power_source_url)) return false;
            try
            {
                var expected = new SubwooferProjectFile(); r.ApplyTo(expected, (int)r.voice_coil_count, r.MeasurementConnection, r.overall_diameter_mm, r.cutout_diameter_mm, r.mounting_depth_mm, Math.Max(0f,r.driver_displacement_l));
                DriverInputData a = p.Driver, e = expected.Driver;
                float[] values = { a.FsHz,a.Qms,a.Qes,a.Qts,a.VasLiter,a.ReOhm,a.LeMilliHenry,a.BlNewtonPerAmpere,a.MmsGram,a.CmsMillimeterPerNewton,a.RmsNewtonSecondPerMeter,a.SdSquareCentimeter,a.XmaxMillimeter,a.FrameDiameterCentimeter,a.CutoutDiameterCentimeter,a.MountingDepthCentimeter };
                float[] want = { e.FsHz,e.Qms,e.Qes,e.Qts,e.VasLiter,e.ReOhm,e.LeMilliHenry,e.BlNewtonPerAmpere,e.MmsGram,e.CmsMillimeterPerNewton,e.RmsNewtonSecondPerMeter,e.SdSquareCentimeter,e.XmaxMillimeter,e.FrameDiameterCentimeter,e.CutoutDiameterCentimeter,e.MountingDepthCentimeter };
                // Same fails when either value is zero or not positive, so every one of the 16
                // numeric fields must be positive on both sides. RMS watts, coil impedance and the
                // power source are compared only when the active driver already has them set. The
                // coil connection must be "series" or "parallel".
                if (a.Id != e.Id || a.Manufacturer != e.Manufacturer || a.Model != e.Model || a.SourceReference != e.SourceReference || a.CoilCount != e.CoilCount || values.Where((v,i)=>!Same(v,want[i])).Any() ||
                    (a.MaximumRmsWatts != 0 && !Same(a.MaximumRmsWatts,r.confirmed_rms_w)) || (a.NominalCoilImpedanceOhm != 0 && !Same(a.NominalCoilImpedanceOhm,r.coil_impedance_ohm)) ||
                    (!string.IsNullOrEmpty(a.PowerSourceReference) && a.PowerSourceReference != r.power_source_url) || a.CoilConnection != "series" && a.CoilConnection != "parallel") { reason = "Active driver inputs differ from the verified preset."; return false; }
                // A displacement counts as current only when it is confirmed, positive, has a
                // source, and equals the enclosure's per-driver displacement.
                bool current = Positive(a.ConfirmedCabinetDisplacementLiter) && !string.IsNullOrWhiteSpace(a.CabinetDisplacementSource) && Same(a.ConfirmedCabinetDisplacementLiter,p.Enclosure.DriverDisplacementLiter);
                // For records complete for import, the confirmed value must also match the
                // record's published displacement.
                if (r.CompleteForImport && (!current || !Same(a.ConfirmedCabinetDisplacementLiter,r.driver_displacement_l))) { reason = "Active cabinet displacement differs from the published preset."; return false; }
                bool useEstimate = !r.CompleteForImport && HasUsableDisplacementEstimate(p);
                // Runs a test simulation in a fixed 50-litre sealed box only to collect
                // diagnostics. Any TS_ code or error rejects the preset.
                var dto = expected.ToDto(384); dto.Enclosure = new EnclosureDto{Kind="sealed",NetVolumeCubicMeter=.05,Qa=100,Ql=10};
                if (new SubwooferPhysicsApi().Simulate(dto).Diagnostics.Any(d=>d.Code.StartsWith("TS_",StringComparison.Ordinal)||d.Severity=="error")) { reason = "Preset T/S parameters are inconsistent beyond the simulator's 5% tolerance."; return false; }
                // Example: for an incomplete record with no confirmed value but a matching
                // estimate, the spec gets DisplacementEstimated true and RequiresDisplacement
                // false. Search refuses any spec that has RequiresDisplacement set.
                spec = new AutoDesignSpec{MaximumWatts=r.confirmed_rms_w,NominalCoilOhm=r.coil_impedance_ohm,PowerSource=r.power_source_url,RequiresDisplacement=!current&&!useEstimate,DisplacementEstimated=!current&&useEstimate}; reason = null; return true;
            }
            catch (Exception ex) { reason = ex.Message; return false; }
        }
        /// <summary>
        /// True only for finite values above zero.
        /// </summary>
        static bool Positive(double v) => !double.IsNaN(v) && !double.IsInfinity(v) && v > 0;
        /// <summary>
        /// Relative tolerance of 1e-5 of b, with a floor of 1e-6. For example, with b = 30 the
        /// limit is 0.0003, so 30.0002 matches.
        /// </summary>
        static bool Same(double a,double b)=>Positive(a)&&Positive(b)&&Math.Abs(a-b)<=Math.Max(1e-6,Math.Abs(b)*.00001);
        /// <summary>
        /// The estimate must be flagged, finite, non-negative, and equal to the enclosure
        /// displacement within 1e-5 litres.
        /// </summary>
        public static bool HasUsableDisplacementEstimate(SubwooferProjectFile p)=>p.Driver.HasCabinetDisplacementEstimate&&float.IsFinite(p.Driver.CabinetDisplacementEstimateLiter)&&p.Driver.CabinetDisplacementEstimateLiter>=0&&float.IsFinite(p.Enclosure.DriverDisplacementLiter)&&p.Enclosure.DriverDisplacementLiter>=0&&Math.Abs(p.Driver.CabinetDisplacementEstimateLiter-p.Enclosure.DriverDisplacementLiter)<=1e-5;
        public static double Voltage(SubwooferProjectFile p, AutoDesignSpec spec, double watts)
        {
            if (spec == null || !Positive(spec.MaximumWatts) || !Positive(spec.NominalCoilOhm)) throw new ArgumentException("Verified power and nominal coil impedance are required.");
            // Watts must lie in the range (0, MaximumWatts].
            if (!Positive(watts) || watts > spec.MaximumWatts) throw new ArgumentOutOfRangeException(nameof(watts), "Power must be positive and no greater than the woofer RMS rating.");
            p.PrepareLayout();
            // Impedance per driver: parallel coils divide the nominal value by the coil count, and
            // any other connection multiplies it. For dual 4 Ω coils this gives 2 Ω in parallel
            // and 8 Ω in series.
            double coilDriverOhm = spec.NominalCoilOhm * (p.Driver.CoilConnection == "parallel" ? 1d / p.Driver.CoilCount : p.Driver.CoilCount);
            // Drivers in series add their impedance, and parallel branches divide the total.
            double totalOhm = coilDriverOhm * p.Wiring.SeriesDrivers / p.Wiring.ParallelBranches;
            // V = √(P·N·Z) across the whole load. Example: 500 W, two drivers of 2 Ω each, one in
            // series and two parallel branches give 1 Ω, so √1000 ≈ 31.6 V.
            return Math.Sqrt(watts * p.DriverCount * totalOhm);
        }
        /// <summary>
        /// Throws on an unknown goal, a missing displacement, or dual-opposed mode. Otherwise it
        /// returns the best proposal or throws when none fits. Progress runs from 0 to 100.
        /// </summary>
        public static AutoDesignProposal Search(SubwooferProjectFile source, AutoDesignSpec spec, string goal, double watts, CancellationToken cancel, Action<int> progress = null)
        {
            if (!Goals.Contains(goal)) throw new ArgumentException("Unknown design goal.");
            if (spec == null || spec.RequiresDisplacement) throw new InvalidOperationException("Enter your best estimate of cabinet displacement in litres per woofer before calculating. An eyeballed estimate is fine.");
            double voltage = Voltage(source, spec, watts);
            if (source.Enclosure.DualOpposed) throw new InvalidOperationException("Disable sealed dual-opposed mode before calculating a bass-reflex design.");
            var api = new SubwooferPhysicsApi();
            // Candidates are screened on a 160-point grid, with the computed voltage as the
            // amplifier's open-circuit voltage.
            var baseDto = source.ToDto(160); baseDto.FrequenciesHz = Frequencies(160); baseDto.Amplifier.OpenCircuitVoltageRms = voltage;
            // Totals for all drivers; these bound the volume and port-area ranges.
            double vas = source.Driver.VasLiter * source.DriverCount, sd = source.Driver.SdSquareCentimeter * source.DriverCount;
            // The keys use round-trip formatting, so an identical volume/tuning/area triple is
            // simulated only once across the grid and both refinement rounds.
            var candidates = new List<Candidate>(); var visited = new HashSet<string>();
            // Volume is in litres, tuning in Hz and area as total cm². Each call adds at most one
            // candidate.
            void Evaluate(double volume,double tuning,double area)
            {
                cancel.ThrowIfCancellationRequested();
                // Allowed ranges are 0.2–4 × total Vas, 15–60 Hz, and 2–50 % of total Sd.
                if (volume < vas * .2 || volume > vas * 4 || tuning < 15 || tuning > 60 || area < sd * .02 || area > sd * .5) return;
                string key = volume.ToString("R",CultureInfo.InvariantCulture)+"/"+tuning.ToString("R",CultureInfo.InvariantCulture)+"/"+area.ToString("R",CultureInfo.InvariantCulture);
                if (!visited.Add(key)) return;
                // portArea holds the area per port in square metres. The next line turns it into a
                // radius with sqrt(area/π).
                var enclosure = source.Enclosure; double portArea = area / 10000 / enclosure.EffectivePortCount;
                // Helmholtz length L = c²·S/((2πf)²·V), with no end correction. Example: 100 cm²,
                // 30 Hz and 100 L give 117786·0.01/(35530.6·0.1) ≈ 0.33 m.
                double tube = SoundSpeed * SoundSpeed * (area / 10000) / (Math.Pow(2 * Math.PI * tuning,2) * (volume / 1000));
                baseDto.Enclosure = new EnclosureDto{Kind="bass-reflex",NetVolumeCubicMeter=volume/1000,Qa=enclosure.Qa,Ql=enclosure.Ql,Qp=enclosure.Qp,PortShape="circular",PortRadiusMeter=Math.Sqrt(portArea/Math.PI),PortEffectiveLengthMeter=tube,RadiatorOrPortCount=enclosure.EffectivePortCount};
                // An unfiltered run gives the raw ripple and F3.
                baseDto.Dsp = new DspDto { SampleRateHz = 48000, Filters = Array.Empty<DspFilterDto>() };
                var result = api.Simulate(baseDto); var audible = result.Points.Where(x=>x.FrequencyHz>=40&&x.FrequencyHz<=80).ToArray();
                // The candidate is rejected when the 40–80 Hz ripple exceeds 6 dB.
                if (audible.Max(x=>x.SplDb)-audible.Min(x=>x.SplDb)>6) return;
                // F3 is the first rise through 3 dB below the 40–80 Hz peak. The Compact goal
                // additionally needs F3 at or below 40 Hz.
                double f3 = FindF3(result.Points,audible.Max(x=>x.SplDb)-3); if (!Positive(f3) || goal=="Compact" && f3>40) return;
                // The user's filters are kept, except any high-pass, which the search replaces.
                var locked = source.Dsp.ToDto().Filters.Where(x=>x.Kind!="high-pass").ToArray();
                // Tries high-pass corners from 0.5 to 1.0 × tuning in steps of 0.1 and keeps the
                // first that passes Limits. At 30 Hz these are 15, 18, … 30 Hz.
                for (int step=0; step <= 5; step++) {
                    cancel.ThrowIfCancellationRequested();
                    // This overwrites baseDto's DSP. The next
                    // Evaluate clears it again before its own unfiltered run.
                    double ratio = .5 + step * .1; baseDto.Dsp = new DspDto{SampleRateHz=48000,Filters=locked.Concat(new[]{new DspFilterDto{Kind="high-pass",FrequencyHz=tuning*ratio,Q=.7071,Order=2}}).ToArray()};
                    var filtered=api.Simulate(baseDto);
                    if (!Limits(filtered,source.Driver.XmaxMillimeter)) continue;
                    // Scoring bands: Deep Bass 20–40 Hz, SPL 40–80 Hz, Compact 30–80 Hz.
                    double low=goal=="Deep Bass"?20:goal=="SPL"?40:30,high=goal=="Deep Bass"?40:80;
                    var band=filtered.Points.Where(x=>x.FrequencyHz>=low&&x.FrequencyHz<=high).Average(x=>x.SplDb);
                    // Lower is better: F3, negated band SPL, or net volume.
                    double score = goal=="Deep Bass"?f3:goal=="SPL"?-band:volume;
                    candidates.Add(new Candidate{Volume=volume,Tuning=tuning,Area=area,FilterRatio=ratio,F3=f3,Spl=band,Score=score});
                    return;
                } }
            // Coarse grid of 17 log volumes × 19 tunings (2.5 Hz steps) × 12 log areas, 3876
            // points, reporting progress up to 65.
            double dv=(Math.Log(4)-Math.Log(.2))/16,dt=2.5,da=(Math.Log(.5)-Math.Log(.02))/11;for(int i=0;i<=16;i++){for(int j=0;j<=18;j++)for(int k=0;k<=11;k++)Evaluate(vas*.2*Math.Exp(dv*i),15+dt*j,sd*.02*Math.Exp(da*k));progress?.Invoke((i+1)*65/17);}
            // Each round takes the 12 best and tries the 27 neighbours at half, then quarter, of
            // the coarse step. Progress reports 70, then 75.
            for(int r=0;r<2;r++){foreach(var best in candidates.OrderBy(x=>x.Score).ThenByDescending(x=>x.Spl).Take(12).ToArray())for(int i=-1;i<=1;i++)for(int j=-1;j<=1;j++)for(int k=-1;k<=1;k++)Evaluate(best.Volume*Math.Exp(i*dv/Math.Pow(2,r+1)),best.Tuning+j*dt/Math.Pow(2,r+1),best.Area*Math.Exp(k*da/Math.Pow(2,r+1)));progress?.Invoke(70+r*5);} AutoDesignProposal result=null;
            var ordered=candidates.OrderBy(x=>x.Score).ThenByDescending(x=>x.Spl).ThenBy(x=>x.Volume).ThenBy(x=>x.Area).ToArray();
            // Non-Compact goals stop once a score is worse than the best proposal's by more than
            // MaximumPeakMach. Compact stops once 99 % of a candidate's net volume reaches the
            // best gross volume. Each candidate gets a cloned project with a 12 dB/octave, Q
            // 0.7071 high-pass at tuning × ratio.
            for(int i=0;i<ordered.Length;i++){cancel.ThrowIfCancellationRequested();if(goal!="Compact"&&result!=null&&ordered[i].Score>(goal=="SPL"?-result.BandSplDb:result.F3Hz)+MaximumPeakMach)break;if(goal=="Compact"&&result!=null&&ordered[i].Volume*.99>=result.GrossLiter)break;var c=ordered[i];var p=Clone(source);p.Amplifier.VoltageRms=(float)voltage;p.Driver.MaximumRmsWatts=spec.MaximumWatts;p.Driver.NominalCoilImpedanceOhm=spec.NominalCoilOhm;p.Driver.PowerSourceReference=spec.PowerSource;p.AutoDesignGoal=goal;p.AutoDesignWattsPerDriver=(float)watts;p.Dsp.HighPassEnabled=true;p.Dsp.HighPassFrequencyHz=(float)(c.Tuning*c.FilterRatio);p.Dsp.HighPassQ=.7071f;p.Dsp.HighPassSlopeDbPerOctave=12;
                // After FitGeometry, the 384-point run with DSP must pass Limits. The ripple and
                // F3 checks repeat on a DSP-free run, and then the DSP is restored. Geometry or
                // argument failures skip the candidate.
                try{FitGeometry(p,c.Volume,c.Tuning,c.Area,cancel);var fine=p.ToDto(384);fine.FrequenciesHz=Frequencies(384);var response=api.Simulate(fine);if(!Limits(response,p.Driver.XmaxMillimeter))continue;var dsp=fine.Dsp;fine.Dsp=new DspDto{SampleRateHz=48000,Filters=Array.Empty<DspFilterDto>()};var cut=api.Simulate(fine);fine.Dsp=dsp;var band=cut.Points.Where(x=>x.FrequencyHz>=40&&x.FrequencyHz<=80).ToArray();double f3=FindF3(cut.Points,band.Max(x=>x.SplDb)-3);if(!Positive(f3)||band.Max(x=>x.SplDb)-band.Min(x=>x.SplDb)>6||goal=="Compact"&&f3>40)continue;
                    double lower=goal=="Deep Bass"?20:goal=="SPL"?40:30,upper=goal=="Deep Bass"?40:80;
                    // The excursion ratio is peak millimetres over Xmax. Port Mach uses the RMS
                    // velocity × √2.
                    var proposal=new AutoDesignProposal{Project=p,NetLiter=p.Enclosure.CalculateNetVolumeLiter(),GrossLiter=p.Enclosure.CalculateGrossInternalVolumeLiter(),TotalPortAreaCm2=p.Enclosure.CalculatePortAreaSquareMeter()*p.Enclosure.EffectivePortCount*10000d,PortLengthCm=p.Enclosure.CalculatePortPhysicalLengthMeter()*100,F3Hz=f3,BandSplDb=response.Points.Where(x=>x.FrequencyHz>=lower&&x.FrequencyHz<=upper).Average(x=>x.SplDb),ExcursionRatio=response.Points.Max(x=>x.ConeExcursionPeakMeter)*1000/p.Driver.XmaxMillimeter,PeakPortMach=response.Points.Max(x=>x.PortVelocityRmsMeterPerSecond)*Math.Sqrt(2)/SoundSpeed};
                    // Replaces the held proposal on a smaller gross volume (Compact), a lower F3
                    // (Deep Bass) or a higher band SPL (SPL). Near-ties within 1e-6 fall back to
                    // higher SPL or smaller gross volume. Progress runs from 80 to 99, every 20
                    // candidates.
                    if(result==null||(goal=="Compact"?proposal.GrossLiter<result.GrossLiter:goal=="Deep Bass"?(proposal.F3Hz<result.F3Hz||Math.Abs(proposal.F3Hz-result.F3Hz)<1e-6&&proposal.BandSplDb>result.BandSplDb):(proposal.BandSplDb>result.BandSplDb||Math.Abs(proposal.BandSplDb-result.BandSplDb)<1e-6&&proposal.GrossLiter<result.GrossLiter)))result=proposal;}catch(InvalidOperationException){}catch(ArgumentException){} if(i%20==0)progress?.Invoke(80+(i+1)*19/Math.Max(1,ordered.Length));}
            progress?.Invoke(100); if(result==null)throw new InvalidOperationException("No fitting design within the search range at this power. Check cabinet proportions, port routing, mounting and DSP, or choose a lower power.");return result;
        }
        /// <summary>
        /// A result fails on an empty point list, any non-finite SPL, excursion above Xmax, or peak
        /// port speed above about 17.2 m/s.
        /// </summary>
        public static bool Limits(SimulationResultDto r,double xmaxMm){return Positive(xmaxMm)&&r.Points.Length>0&&r.Points.All(x=>!double.IsNaN(x.SplDb)&&!double.IsInfinity(x.SplDb)&&x.ConeExcursionPeakMeter<=xmaxMm/1000&&x.PortVelocityRmsMeterPerSecond*Math.Sqrt(2)<=MaximumPeakMach*SoundSpeed);}
        /// <summary>
        /// Log-spaced from 5 Hz to 200 Hz (5·40). Count must be at least 2, since 1 makes the
        /// exponent 0/0.
        /// </summary>
        public static double[] Frequencies(int count){return Enumerable.Range(0,count).Select(i=>5*Math.Pow(40,i/(double)(count-1))).ToArray();}
        private sealed class Candidate{public double Volume,Tuning,Area,FilterRatio,F3,Spl,Score;}
        /// <summary>
        /// Interpolates in log frequency at the first rising crossing at or below 80 Hz, and
        /// returns NaN if there is none. Example: 87 dB at 30 Hz, 91 dB at 35 Hz and a threshold of
        /// 89 give √1050 ≈ 32.4 Hz.
        /// </summary>
        static double FindF3(ResultPointDto[] points,double threshold){for(int i=1;i<points.Length;i++)if(points[i].FrequencyHz<=80&&points[i-1].SplDb<threshold&&points[i].SplDb>=threshold)return Math.Exp(Math.Log(points[i-1].FrequencyHz)+(Math.Log(points[i].FrequencyHz/points[i-1].FrequencyHz))*(threshold-points[i-1].SplDb)/(points[i].SplDb-points[i-1].SplDb));return double.NaN;}
        /// <summary>
        /// A JSON round trip, so edits to the result leave the source untouched.
        /// </summary>
        public static SubwooferProjectFile Clone(SubwooferProjectFile source)=>SubwooferProjectFile.FromJson(source.ToJson());
        /// <summary>
        /// Scales the cabinet uniformly until the net volume is within 0.5 %, then requires the
        /// port path and placement rules to pass. It throws otherwise.
        /// </summary>
        public static void FitGeometry(SubwooferProjectFile p,double netLiter,double tuningHz,double areaCm2,CancellationToken cancel)
        {
            var baseline=p.Enclosure.Copy();var e=p.Enclosure;e.Kind="bass-reflex";e.TuningHz=(float)tuningHz;
            // The first gross guess is net volume plus all drivers' displacement plus 15 %.
            double target=netLiter+e.DriverDisplacementLiter*p.DriverCount+netLiter*.15;float originalGross=baseline.CalculateGrossInternalVolumeLiter();
            // A cube-root scale changes the gross volume by target/originalGross.
            for(int i=0;i<80;i++){cancel.ThrowIfCancellationRequested();double scale=Math.Pow(target/originalGross,1/3.0);e.ExternalWidthCentimeter=(float)(baseline.ExternalWidthCentimeter*scale);e.ExternalHeightCentimeter=(float)(baseline.ExternalHeightCentimeter*scale);e.ExternalDepthCentimeter=(float)(baseline.ExternalDepthCentimeter*scale);
                // A slot keeps its scaled height and gets a width that yields the total area. A
                // round port gets its diameter from the area per port, e.g. 100 cm² over two ports
                // ≈ 7.98 cm.
                if(e.PortShape=="slot"){e.SlotHeightCentimeter=(float)(baseline.SlotHeightCentimeter*scale);e.SlotWidthCentimeter=(float)(areaCm2/(e.EffectivePortCount*e.ActualSlotHeightCentimeter));}else e.PortDiameterCentimeter=(float)(2*Math.Sqrt(areaCm2/e.EffectivePortCount/Math.PI));
                // A net volume that cannot be computed grows the target by 4 % and retries. On the
                // final pass the exception propagates.
                double actual;try{actual=e.CalculateNetVolumeLiter();}catch(InvalidOperationException) when(i<79){target*=1.04;continue;}
                if(Math.Abs(actual-netLiter)<=netLiter*.005){p.PrepareLayout();MountFrame.PreserveLocations(p,baseline);if(!e.PortPathFits())throw new InvalidOperationException("Port does not fit the scaled cabinet.");string detail;if(!PlacementRules.Validate(p,out detail))throw new InvalidOperationException(detail);return;}
                // Corrects by 60 % of the remaining error on each pass.
                target+=(netLiter-actual)*.6;}
            // Reached after 80 passes without convergence.
            throw new InvalidOperationException("No stable fitting net volume within 1%.");
        }
    }
}
