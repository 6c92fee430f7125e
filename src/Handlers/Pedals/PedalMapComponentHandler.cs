using System;
using System.Collections.Generic;
using AwesomeCharts;
using UnityEngine;

namespace Handlers.Pedals
{
    /// <summary>
    /// Relays edits from the graph editor to registered listeners and passes chart data through to
    /// the editor.
    /// </summary>
    [Serializable]
    public class PedalMapComponentHandler : MonoBehaviour
    {
        #region PublicMethods

        /// <summary>
        /// Call this once. Each call subscribes again, and every edit would then notify the
        /// listeners once more.
        /// </summary>
        public void Init()
        {
            graphEditor.AddValueUpdateActions(OnGraphEdited);
            graphEditor.AddValueUpdateEndedActions(OnGraphEditedEnd);
        }

        private void OnGraphEdited()
        {
            ActionUtil.RunActionList(graphEditedAction);
        }
        
        /// <summary>
        /// Fires when an edit finishes, separate from the per-change graphEditedAction, so
        /// listeners can defer expensive work until then.
        /// </summary>
        private void OnGraphEditedEnd()
        {
            ActionUtil.RunActionList(graphEditedEndAction);
        }

        public float GetGraphYValue(float x)
        {
            return graphEditor.GetYValue(x);
        }

        public void AddOnGraphEditedAction(Action action)
        {
            graphEditedAction.Add(action);
        }

        public void AddOnGraphEditedEndAction(Action action)
        {
            graphEditedEndAction.Add(action);
        }

        public List<LineEntry> GetLineChartEntries()
        {
            return graphEditor.GetLineChartEntries();
        }

        public void SetLineChartEntries(List<LineEntry> entries)
        {
            
            graphEditor.SetLineChartEntries(entries);
        }

        public float[] GetYValuesFromExternalEntries(float[] xValues, List<LineEntry> lineEntries)
        {
            return graphEditor.GetYValuesFromExternalEntries(xValues, lineEntries);
        }

        public void SetGraphEditorEnabledState(bool state)
        {
            graphEditor.SetGraphEnabledState(state);
        }

        public void SetMinDataPointsForGraph()
        {
            graphEditor.CheckDistanceBetweenPoints();
        }
        
        public bool CheckDataPointsForValidDistance()
        {
            return graphEditor.CheckDataPointsForValidDistance();
        }
        
        public void ValidateGraphEditorValues()
        {
            graphEditor.ValidateGraphEditorValues();
        }
        
        public void SetButtonColorHandlerInGraphEditor(ButtonColorHandler buttonColorHandler)
        {
            graphEditor.SetButtonColorHandler(buttonColorHandler);
        }
        #endregion

        /// <summary>
        /// Listeners are only added and are run in the order they were registered.
        /// </summary>
        private List<Action> graphEditedAction = new List<Action>();
        private List<Action> graphEditedEndAction =  new List<Action>();
        
        [SerializeField] GraphEditorComponentBase graphEditor;
        [SerializeField] GraphComponentBase graph;
    }
}
