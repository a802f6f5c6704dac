/*
 * Draws a result curve in a UI Toolkit element with frequency on a log x axis. It can also show a
 * dashed reference curve, horizontal guide lines and a crosshair on the selected point. SetData,
 * SetComparison and SetGuides each store their input and rebuild the shared value range in
 * UpdateRange, which then moves the axis labels and asks for a repaint. Draw and the pointer
 * handlers read that range and the stored points. Pointer input maps the cursor back to a
 * frequency, snaps it to the nearest sample and raises FrequencySelected only when the selection
 * changes.
 */
using System;
using SubwooferPhysics.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo
{
    public sealed class CurvePlotElement : VisualElement
    {
        private ResultPointDto[] _points;
        private ResultPointDto[] _comparison;
        private Func<ResultPointDto, double> _selector;
        private bool _startAtZero;
        private double _minimum;
        private double _maximum;
        private readonly Label[] _yLabels = new Label[5];
        private readonly Label[] _xLabels = new Label[4];
        /// <summary>
        /// Gridlines and x labels sit on a fixed 10–200 Hz log scale, whatever span the data has.
        /// For example, 50 Hz lands at log(5)/log(20) ≈ 0.54 of the width.
        /// </summary>
        private readonly double[] _ticks = { 10, 20, 50, 200 };
        private double[] _guides = Array.Empty<double>();
        private bool _redGuides;
        /// <summary>
        /// A null array clears the guides. Guides can raise the top of the range but never lower
        /// the bottom.
        /// </summary>
        public void SetGuides(double[] values, bool red = false) { _redGuides = red; _guides = values ?? Array.Empty<double>(); UpdateRange(); }
        public event Action<double> FrequencySelected;
        public double SelectedFrequencyHz => _selectedFrequencyHz;
        /// <summary>
        /// NaN means nothing is selected.
        /// </summary>
        private double _selectedFrequencyHz = double.NaN;
        private readonly Label _referenceLegend = new Label("Current —   Reference - -") { pickingMode = PickingMode.Ignore, style = { position = Position.Absolute, left = 36, top = 0, fontSize = 9, color = new Color(.8f,.85f,.9f), display = DisplayStyle.None } };
        public CurvePlotElement()
        {
            AddToClassList("curve-plot");
            // Draw runs on each repaint that MarkDirtyRepaint requests.
            generateVisualContent += Draw;
            RegisterCallback<PointerMoveEvent>(OnPointerMove);
            RegisterCallback<PointerDownEvent>(OnPointerDown);
            for (int i = 0; i < 5; i++) { _yLabels[i] = AxisLabel(); Add(_yLabels[i]); }
            for (int i = 0; i < 4; i++) { _xLabels[i] = AxisLabel(); Add(_xLabels[i]); }
            // Label positions depend on contentRect, so they are recomputed after each layout
            // change.
            RegisterCallback<GeometryChangedEvent>(_ => UpdateAxes());
            Add(_referenceLegend);
        }

        public void SetData(ResultPointDto[] points, Func<ResultPointDto, double> selector, bool startAtZero)
        {
            // The selector picks the plotted value from each point, and nothing is drawn until it
            // and at least two points are set.
            _points = points; _selector = selector; _startAtZero = startAtZero; UpdateRange();
        }

        public void SetComparison(ResultPointDto[] points)
        { _comparison = points; _referenceLegend.style.display = points == null ? DisplayStyle.None : DisplayStyle.Flex; UpdateRange(); }

        private void UpdateRange()
        {
            _minimum = double.PositiveInfinity; _maximum = double.NegativeInfinity;
            // Both series share one range so the reference curve stays on the same scale; NaN and
            // infinite values are skipped.
            foreach (ResultPointDto[] series in new[] { _points, _comparison })
                if (series != null && _selector != null)
                    foreach (ResultPointDto point in series)
                    {
                        double value = _selector(point);
                        if (!double.IsNaN(value) && !double.IsInfinity(value)) { _minimum = Math.Min(_minimum, value); _maximum = Math.Max(_maximum, value); }
                    }
            // The zero floor replaces the data minimum even when values go below zero.
            if (_startAtZero) _minimum = 0;
            foreach (double guide in _guides) if (!double.IsNaN(guide) && !double.IsInfinity(guide)) _maximum = Math.Max(_maximum, guide);
            // With no finite data the range falls back to 0–1, and a flat series gets a span of 1.
            if (double.IsInfinity(_minimum) || double.IsInfinity(_maximum)) { _minimum = 0; _maximum = 1; }
            if (_maximum - _minimum < 1e-12) _maximum = _minimum + 1;
            if (!_startAtZero)
            {
                // The padding is 8% of the span but at least 0.2 per side. Values from 80 to 100
                // give 78.4–101.6, and a flat 90 gives 89.8–91.2.
                double padding = Math.Max((_maximum - _minimum) * .08, .2);
                _minimum -= padding; _maximum += padding;
            }
            else _maximum = Math.Max(_maximum * 1.08, 1e-6);
            UpdateAxes();
            MarkDirtyRepaint();
        }

        public void SetSelectedFrequency(double frequencyHz)
        {
            // Snaps to the nearest sample but, unlike pointer selection, does not raise
            // FrequencySelected.
            ResultPointDto point = ClosestPoint(frequencyHz);
            _selectedFrequencyHz = point == null ? double.NaN : point.FrequencyHz;
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext context)
        {
            if (_points == null || _points.Length < 2 || _selector == null) return;
            Rect plot = PlotRect();
            double minValue = _minimum, maxValue = _maximum;

            var painter = context.painter2D;
            foreach (double guide in _guides)
            {
                // Guides outside the current range are skipped, not clamped to the edge.
                float y = plot.yMax - (float)((guide - minValue) / (maxValue - minValue)) * plot.height;
                if (y < plot.y || y > plot.yMax) continue;
                painter.lineWidth = 1.5f;
                // Unless red mode is on, a guide equal to the first value is orange and the rest
                // are red.
                painter.strokeColor = !_redGuides && guide == _guides[0] ? new Color(1, .7f, .2f) : new Color(1, .3f, .3f);
                painter.BeginPath(); painter.MoveTo(new Vector2(plot.x, y)); painter.LineTo(new Vector2(plot.xMax, y)); painter.Stroke();
            }
            painter.lineWidth = 1f;
            painter.strokeColor = new Color(1, 1, 1, .09f);
            for (int i = 0; i <= 4; i++)
            {
                float y = plot.y + plot.height * i / 4;
                painter.BeginPath(); painter.MoveTo(new Vector2(plot.x, y)); painter.LineTo(new Vector2(plot.xMax, y)); painter.Stroke();
            }
            for (int i = 0; i < _ticks.Length; i++)
            {
                float x = plot.x + plot.width * (float)(Math.Log(_ticks[i] / 10) / Math.Log(200 / 10));
                painter.BeginPath(); painter.MoveTo(new Vector2(x, plot.y)); painter.LineTo(new Vector2(x, plot.yMax)); painter.Stroke();
            }

            // The data curve's x axis runs from the first to the last sample on a log10 scale, so
            // _points must be in ascending frequency order.
            double minimumFrequency = Math.Log10(_points[0].FrequencyHz);
            double frequencySpan = Math.Log10(_points[_points.Length - 1].FrequencyHz) - minimumFrequency;

            if (_comparison != null)
            {
                painter.lineWidth = 2f;
                painter.strokeColor = new Color(1, .65f, .2f);
                for (int index = 1; index < _comparison.Length; index++)
                {
                    // Dashes: segments are drawn and skipped in groups of five indices, so 1–4
                    // draw, 5–9 skip and 10–14 draw. The x mapping uses the main data's span, so
                    // both curves share one axis.
                    if ((index / 5) % 2 != 0) continue;
                    ResultPointDto a = _comparison[index - 1], b = _comparison[index];
                    painter.BeginPath();
                    painter.MoveTo(new Vector2(plot.x + (float)((Math.Log10(a.FrequencyHz) - minimumFrequency) / frequencySpan) * plot.width,
                        plot.yMax - (float)((_selector(a) - minValue) / (maxValue - minValue)) * plot.height));
                    painter.LineTo(new Vector2(plot.x + (float)((Math.Log10(b.FrequencyHz) - minimumFrequency) / frequencySpan) * plot.width,
                        plot.yMax - (float)((_selector(b) - minValue) / (maxValue - minValue)) * plot.height));
                    painter.Stroke();
                }
            }

            painter.lineWidth = 2.25f;
            painter.strokeColor = new Color(.19f, .78f, 1);
            painter.BeginPath();

            for (int index = 0; index < _points.Length; index++)
            {
                float x = plot.x + (float)((Math.Log10(_points[index].FrequencyHz) - minimumFrequency) / frequencySpan) * plot.width;
                // Values map to a fraction of the range, flipped because screen y grows downward.
                float y = plot.yMax - (float)((_selector(_points[index]) - minValue) / (maxValue - minValue)) * plot.height;
                if (index == 0) painter.MoveTo(new Vector2(x, y)); else painter.LineTo(new Vector2(x, y));
            }
            painter.Stroke();

            // The crosshair marks the sample nearest the stored frequency with a full-height line
            // and an 8-pixel plus sign.
            ResultPointDto selected = ClosestPoint(_selectedFrequencyHz);
            if (selected == null) return;
            float xv = plot.x + (float)((Math.Log10(selected.FrequencyHz) - minimumFrequency) / frequencySpan) * plot.width;
            float yv = plot.yMax - (float)((_selector(selected) - minValue) / (maxValue - minValue)) * plot.height;
            painter.lineWidth = 1.5f; painter.strokeColor = new Color(.19f,.78f,1,.72f);
            painter.BeginPath(); painter.MoveTo(new Vector2(xv,plot.y)); painter.LineTo(new Vector2(xv,plot.yMax)); painter.Stroke();
            painter.lineWidth = 3.2f; painter.strokeColor = new Color(.84f,.96f,1);
            painter.BeginPath(); painter.MoveTo(new Vector2(xv-4,yv)); painter.LineTo(new Vector2(xv+4,yv)); painter.MoveTo(new Vector2(xv,yv-4)); painter.LineTo(new Vector2(xv,yv+4)); painter.Stroke();
        }

        private void OnPointerMove(PointerMoveEvent evt) => SelectAt(evt.localPosition.x);
        private void OnPointerDown(PointerDownEvent evt)
        {
            // Only the primary button selects, and stopping the event keeps parent elements from
            // also handling it.
            if (evt.button != 0) return; SelectAt(evt.localPosition.x); evt.StopPropagation();
        }

        private void SelectAt(float x)
        {
            if (!enabledInHierarchy) return;

            if (_points == null || _points.Length < 2 || contentRect.width < 1f) return;
            Rect plot = PlotRect();
            // The pointer is clamped to the plot and mapped back through the log axis. With
            // samples from 10 to 200 Hz, halfway across gives 10^(1 + 0.5·1.301) ≈ 44.7 Hz.
            float normalized = Mathf.Clamp01((x - plot.x) / plot.width);
            double minimum = Math.Log10(_points[0].FrequencyHz);
            double maximum = Math.Log10(_points[_points.Length - 1].FrequencyHz);
            double frequencyHz = Math.Pow(10, minimum + normalized * (maximum - minimum));
            ResultPointDto best = ClosestPoint(frequencyHz);
            // The event fires only when the snapped sample changes, so moving within one sample's
            // area raises nothing.
            if (best == null || Math.Abs(best.FrequencyHz - _selectedFrequencyHz) < 1e-12) return;
            _selectedFrequencyHz = best.FrequencyHz; MarkDirtyRepaint(); FrequencySelected?.Invoke(best.FrequencyHz);
        }
        private ResultPointDto ClosestPoint(double frequencyHz)
        {
            if (_points == null || _points.Length == 0 || double.IsNaN(frequencyHz) || frequencyHz <= 0) return null;
            // Distance is the absolute log of the frequency ratio. For 30 Hz, |ln(2/3)| ≈ 0.41 for
            // 20 Hz loses to |ln(4/3)| ≈ 0.29 for 40 Hz. On a tie the earlier point is kept.
            ResultPointDto best = _points[0]; double distance = Math.Abs(Math.Log(best.FrequencyHz / frequencyHz));
            for (int i = 1; i < _points.Length; i++)
            { double d = Math.Abs(Math.Log(_points[i].FrequencyHz / frequencyHz)); if (d < distance) { best = _points[i]; distance = d; } }
            return best;
        }
        /// <summary>
        /// Leaves 36 px on the left for y labels, 12 px at the top, 8 px on the right and 22 px at
        /// the bottom for x labels, and never goes below 1.
        /// </summary>
        private Rect PlotRect() => new Rect(36, 12, Mathf.Max(1,contentRect.width-44), Mathf.Max(1,contentRect.height-34));
        private static Label AxisLabel() => new Label { pickingMode = PickingMode.Ignore, style = { position = Position.Absolute, fontSize = 9, color = new Color(.55f,.64f,.74f) }};
        private void UpdateAxes()
        {
            Rect plot = PlotRect();
            // Labels run from the maximum at the top to the minimum at the bottom in quarter
            // steps, and stay blank until data is set.
            for (int i=0;i<5;i++) { _yLabels[i].text = _points == null ? "" : (_maximum-(_maximum-_minimum)*i/4).ToString("0.##"); _yLabels[i].style.left=1; _yLabels[i].style.top=plot.y+plot.height*i/4-7; }
            // Labels use the same 10–200 Hz placement as the gridlines; the last one gets a " Hz"
            // suffix and a larger leftward shift.
            for (int i=0;i<4;i++) { _xLabels[i].text = _points == null ? "" : _ticks[i].ToString() + (i == 3 ? " Hz" : ""); _xLabels[i].style.left = plot.x + plot.width * (float)(Math.Log(_ticks[i]/10) / Math.Log(20)) - (i == 3 ? 32 : 8); _xLabels[i].style.top = plot.yMax + 2; }
        }
    }
}
