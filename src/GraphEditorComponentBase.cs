/*
 * Edits a curve of points on a 0–100 by 0–100 grid and reads it back by linear interpolation.
 * Slider i drives the output value of point i. A slider move writes the new value into its point
 * and runs the value-update actions, and a drag end runs the ended actions. Getting and setting
 * entries copies them, so callers never hold the editor's own LineEntry objects.
 * ValidateGraphEditorValues sorts, clamps and spaces the points, then pushes the values back to
 * the sliders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AwesomeCharts;
using UnityEngine;

public class GraphEditorComponentBase : MonoBehaviour
{
    /// <summary>
    /// Smallest allowed gap between neighboring point positions, in the same 0–100 units.
    /// </summary>
    private const float MinPointDistance = 1f;
    private const int DefaultPointCount = 11;

    [SerializeField] private List<SliderHandler> pointSliders;

    /// <summary>
    /// The default curve is the identity line: eleven points at positions 0, 10, …, 100, each with
    /// a value equal to its position.
    /// </summary>
    private List<LineEntry> _points = Enumerable.Range(0, DefaultPointCount)
        .Select(i => new LineEntry(i * 100f / (DefaultPointCount - 1), i * 100f / (DefaultPointCount - 1)))
        .ToList();
    private readonly List<Action> _valueUpdateActions = new List<Action>();
    private readonly List<Action> _valueUpdateEndedActions = new List<Action>();
    private ButtonColorHandler _buttonColorHandler;

    private void Awake()
    {
        for (int i = 0; i < pointSliders.Count; i++)
        {
            // Copies the loop variable so each closure keeps its own slider index.
            int pointIndex = i;
            pointSliders[i].AddToSliderDelegate(value => OnPointSliderChanged(pointIndex, value));
            pointSliders[i].AddToSliderDelegateDragEnd(value =>
            {
                ActionUtil.RunActionList(_valueUpdateEndedActions);
                return null;
            });
        }
        // Shows the starting points on the sliders before any edit.
        UpdateSliders();
    }

    public void AddValueUpdateActions(Action action)
    {
        _valueUpdateActions.Add(action);
    }

    public void AddValueUpdateEndedActions(Action action)
    {
        _valueUpdateEndedActions.Add(action);
    }

    public float GetYValue(float x)
    {
        return GetYValuesFromExternalEntries(new[] { x }, _points)[0];
    }

    public float[] GetYValuesFromExternalEntries(float[] xValues, List<LineEntry> entries)
    {
        // Sorts a copy by position; the caller's list and its order are left unchanged.
        List<LineEntry> sorted = entries.OrderBy(p => p.Position).ToList();
        return xValues.Select(x => Interpolate(sorted, x)).ToArray();
    }

    public List<LineEntry> GetLineChartEntries()
    {
        return _points.Select(p => new LineEntry(p.Position, p.Value)).ToList();
    }

    public void SetLineChartEntries(List<LineEntry> entries)
    {
        _points = entries.Select(p => new LineEntry(p.Position, p.Value)).ToList();
        UpdateSliders();
    }

    public void SetGraphEnabledState(bool state)
    {
        foreach (SliderHandler pointSlider in pointSliders)
        {
            pointSlider.SetInteractable(state);
        }
    }

    public void CheckDistanceBetweenPoints()
    {
        for (int i = 1; i < _points.Count; i++)
        {
            // A single forward pass over sorted points, so pushes cascade: positions 0, 0.5, 0.8
            // become 0, 1, 2; near the top the cap wins, so a point at 99.8 after one at 99.5
            // becomes min(100.5, 100) = 100.
            float minPosition = _points[i - 1].Position + MinPointDistance;
            if (_points[i].Position < minPosition)
            {
                _points[i].Position = Math.Min(minPosition, 100f);
            }
        }
    }

    public bool CheckDataPointsForValidDistance()
    {
        for (int i = 1; i < _points.Count; i++)
        {
            // Compares neighbors in their current order, so unsorted points give a negative gap
            // and return false.
            if (_points[i].Position - _points[i - 1].Position < MinPointDistance)
            {
                return false;
            }
        }
        return true;
    }

    public void ValidateGraphEditorValues()
    {
        // Sorting comes first because the spacing pass compares neighbors; clamping afterwards
        // keeps the order, since clamping never reverses two positions.
        _points = _points.OrderBy(p => p.Position).ToList();
        foreach (LineEntry point in _points)
        {
            point.Position = Math.Clamp(point.Position, 0f, 100f);
            point.Value = Math.Clamp(point.Value, 0f, 100f);
        }
        CheckDistanceBetweenPoints();
        UpdateSliders();
    }

    public void SetButtonColorHandler(ButtonColorHandler buttonColorHandler)
    {
        _buttonColorHandler = buttonColorHandler;
    }

    private string OnPointSliderChanged(int pointIndex, float value)
    {
        // Slider values run 0..1 and point values run 0..100; for example 0.456 stores 45.6 and
        // the returned label is "45%", because the int cast truncates.
        _points[pointIndex].Value = value * 100f;
        ActionUtil.RunActionList(_valueUpdateActions);
        return (int)(value * 100f) + "%";
    }

    // Slider i edits point i; a curve with fewer points leaves the extra sliders as they are.
    private void UpdateSliders()
    {
        for (int i = 0; i < pointSliders.Count && i < _points.Count; i++)
        {
            // Values are scaled back to the 0..1 slider range.
            pointSliders[i].SetSliderValue(_points[i].Value / 100f, true, false);
        }
    }

    /// <summary>
    /// Needs at least one entry, sorted by position; for x outside the points it returns the first
    /// or last value, so the curve stays flat beyond its ends.
    /// </summary>
    private static float Interpolate(List<LineEntry> sorted, float x)
    {
        if (x <= sorted[0].Position)
        {
            return sorted[0].Value;
        }
        for (int i = 1; i < sorted.Count; i++)
        {
            LineEntry from = sorted[i - 1];
            LineEntry to = sorted[i];
            if (x <= to.Position)
            {
                // Equal positions return to.Value instead of dividing by zero; for example from
                // (10, 20) and to (20, 40) at x = 15 give 20 + 0.5 × 20 = 30.
                return to.Position <= from.Position
                    ? to.Value
                    : from.Value + (x - from.Position) / (to.Position - from.Position) * (to.Value - from.Value);
            }
        }
        return sorted[sorted.Count - 1].Value;
    }
}
