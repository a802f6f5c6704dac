using System;
using System.Collections.Generic;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>
    /// One driver of the catalogue. Field names follow the database columns. Values the
    /// catalogue does not publish stay null (or 0 for the float fields) and count as missing.
    /// </summary>
    [Serializable]
    public sealed class DriverDatabaseRecord
    {
        // Air density and speed of sound of the solver's default environment, used to derive Sd.
        const double AirDensity = 1.2041, SoundSpeed = 343.2;

        public string driver_id;
        public string manufacturer;
        public string model;
        public string sku;
        public string source_url;
        public string source_application;
        public string source_grade;
        public string validation_flags;
        public string power_source_url;
        /// <summary>Wiring the published T/S values were measured with: "series", "parallel" or "unknown".</summary>
        public string measurement_wiring = "unknown";
        public string raw_notes;
        public string license_note;

        public float fs_hz;
        public float overall_diameter_mm;
        public float cutout_diameter_mm;
        public float mounting_depth_mm;
        public float voice_coil_count;
        public float coil_impedance_ohm;
        public float confirmed_rms_w;
        /// <summary>Cabinet displacement per driver in litres; 0 or less is unknown.</summary>
        public float driver_displacement_l;

        public double? qms;
        public double? qes;
        public double? qts;
        public double? vas_l;
        public double? re_ohm;
        public double? le_mh;
        public double? bl_tm;
        public double? xmax_mm_one_way;
        public double? sensitivity_db_2v83_1m;
        public double? mms_kg_with_air_load;
        public double? pe_w;
        public double? aes_w;
        public double? continuous_w;
        public double? nominal_size_mm;
        public double? cms_mm_per_n;
        public double? rms_ns_per_m;
        public double? sd_cm2;

        // The second name of each value. Both parsers fill the same storage, so readers see one value.
        public string SourceGrade { get => source_grade; set => source_grade = value; }
        public string MeasurementConnection { get => measurement_wiring; set => measurement_wiring = value; }
        public string ImportNotes { get => raw_notes; set => raw_notes = value; }
        /// <summary>Moving mass in grams, stored as mms_kg_with_air_load.</summary>
        public double? mms_g { get => mms_kg_with_air_load * 1000.0; set => mms_kg_with_air_load = value / 1000.0; }

        /// <summary>
        /// Fs, Qms, Qes, Qts, Vas, Re, Bl and Mms must be published and positive. Le and Xmax may
        /// be absent. missing lists the absent names, e.g. "Qes, Bl"; it is empty when ready.
        /// </summary>
        public bool SimulationReady(out string missing)
        {
            var names = new List<string>();
            if (!Positive(fs_hz)) names.Add("Fs");
            if (!Positive(qms)) names.Add("Qms");
            if (!Positive(qes)) names.Add("Qes");
            if (!Positive(qts)) names.Add("Qts");
            if (!Positive(vas_l)) names.Add("Vas");
            if (!Positive(re_ohm)) names.Add("Re");
            if (!Positive(bl_tm)) names.Add("Bl");
            if (!Positive(mms_kg_with_air_load)) names.Add("Mms");
            missing = string.Join(", ", names);
            return names.Count == 0;
        }

        /// <summary>
        /// Frame diameter, cutout diameter and mounting depth must be positive, and the cutout
        /// smaller than the frame so the flange has something to rest on.
        /// </summary>
        public bool MountingReady(out string missing)
        {
            var names = new List<string>();
            if (!Positive(overall_diameter_mm)) names.Add("frame diameter");
            if (!Positive(cutout_diameter_mm)) names.Add("cutout diameter");
            if (!Positive(mounting_depth_mm)) names.Add("mounting depth");
            if (names.Count == 0 && cutout_diameter_mm >= overall_diameter_mm) names.Add("cutout smaller than frame diameter");
            missing = string.Join(", ", names);
            return names.Count == 0;
        }

        public bool AcousticAndMountingReady => SimulationReady(out _) && MountingReady(out _);

        /// <summary>
        /// Everything ApplyTo needs without confirmation: acoustic and mounting data, a whole
        /// voice-coil count of 1 to 8 and a known measurement wiring.
        /// </summary>
        public bool PublishedInputsReady =>
            AcousticAndMountingReady && voice_coil_count >= 1f && voice_coil_count <= 8f && voice_coil_count == Math.Truncate(voice_coil_count) &&
            (MeasurementConnection == "series" || MeasurementConnection == "parallel");

        /// <summary>Published inputs plus a known cabinet displacement.</summary>
        public bool CompleteForImport => PublishedInputsReady && Positive(driver_displacement_l);

        /// <summary>
        /// Replaces project.Driver with this record, using the confirmed coil count, measurement
        /// wiring and mounting dimensions (mm). Electrical values measured in parallel are
        /// converted to the project's series reference: Re and Le × n², Bl × n. Sd, Cms and Rms
        /// that the record does not publish are derived from Fs, Mms, Qms and Vas. A displacement
        /// of zero or more becomes the enclosure's displacement per driver; a negative one
        /// (unknown) leaves it unchanged.
        /// </summary>
        public void ApplyTo(SubwooferProjectFile project, int coilCount, string connection, float frameMm, float cutoutMm, float depthMm, float displacementL)
        {
            if (!SimulationReady(out string missing)) throw new InvalidOperationException("Missing: " + missing + ".");
            if (coilCount < 1 || coilCount > 8) throw new InvalidOperationException("Confirm a voice-coil count from 1 to 8.");
            if (connection != "series" && connection != "parallel") throw new InvalidOperationException("Confirm the T/S measurement wiring (series or parallel).");
            double n = coilCount, electrical = connection == "parallel" ? n * n : 1.0, force = connection == "parallel" ? n : 1.0;
            double fs = fs_hz, mms = mms_kg_with_air_load.Value, omega = 2 * Math.PI * fs;
            bool derived = !Positive(cms_mm_per_n) || !Positive(rms_ns_per_m) || !Positive(sd_cm2);
            double cms = Positive(cms_mm_per_n) ? cms_mm_per_n.Value / 1000.0 : 1.0 / (omega * omega * mms);
            double rms = Positive(rms_ns_per_m) ? rms_ns_per_m.Value : omega * mms / qms.Value;
            double sd = Positive(sd_cm2) ? sd_cm2.Value / 10000.0 : Math.Sqrt(vas_l.Value / 1000.0 / (AirDensity * SoundSpeed * SoundSpeed * cms));
            project.Driver = new DriverInputData
            {
                Id = driver_id,
                Manufacturer = manufacturer,
                Model = model,
                SourceReference = source_url,
                ImportNotes = "Database record " + driver_id + " · source grade " + source_grade + " · T/S measured with " + coilCount + " coil(s) in " + connection +
                    ", stored as series reference" + (derived ? " · Sd, Cms and Rms derived from Fs, Mms, Qms and Vas" : "") + ".",
                PowerSourceReference = power_source_url ?? "",
                MaximumRmsWatts = confirmed_rms_w,
                NominalCoilImpedanceOhm = coil_impedance_ohm,
                FsHz = fs_hz,
                ReOhm = (float)(re_ohm.Value * electrical),
                LeMilliHenry = Positive(le_mh) ? (float)(le_mh.Value * electrical) : 0f,
                Qms = (float)qms.Value,
                Qes = (float)qes.Value,
                Qts = (float)qts.Value,
                VasLiter = (float)vas_l.Value,
                SdSquareCentimeter = (float)(sd * 10000.0),
                MmsGram = (float)(mms * 1000.0),
                CmsMillimeterPerNewton = (float)(cms * 1000.0),
                RmsNewtonSecondPerMeter = (float)rms,
                BlNewtonPerAmpere = (float)(bl_tm.Value * force),
                XmaxMillimeter = Positive(xmax_mm_one_way) ? (float)xmax_mm_one_way.Value : 0f,
                FrameDiameterCentimeter = frameMm / 10f,
                CutoutDiameterCentimeter = cutoutMm / 10f,
                MountingDepthCentimeter = depthMm / 10f,
                CoilCount = coilCount,
                CoilConnection = connection
            };
            if (displacementL >= 0f) project.Enclosure.DriverDisplacementLiter = displacementL;
        }

        static bool Positive(double? v) => v.HasValue && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value) && v.Value > 0;
    }
}
